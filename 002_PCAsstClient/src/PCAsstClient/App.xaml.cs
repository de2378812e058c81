namespace PCAsstClient
{
	public partial class App : System.Windows.Application
	{
	}
}
