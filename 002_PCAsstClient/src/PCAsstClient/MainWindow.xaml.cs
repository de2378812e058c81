namespace PCAsstClient
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using DataClass;
	using Newtonsoft.Json;

	public partial class MainWindow : Window
	{
		#region Field
		private const int host_port = 11361;	// PCAsstSvc answers the client's requests here
		private const int view_port = 11362;	// PCAsstSvc pushes reginfo, viewinfo and close here
		private readonly Encoding encoding = new UTF8Encoding(false);
		private readonly ViewInfo view = new ViewInfo();
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, view_port);
		#endregion // Field

		public MainWindow()
		{
			InitializeComponent();
			this.DataContext = this.view;
			this.Registered1.Initialize();
			this.Registered1.EventHandler += this.Registered1_EventHandler;
			try
			{
				// Listen before asking for reginfo and viewinfo, whose answers arrive on this port.
				this.listener.Start();
				new Thread(this.ViewSocket) { IsBackground = true }.Start();
			}
			catch (SocketException) { }
			new Thread(this.Initial) { IsBackground = true }.Start();
		}

		#region PCAsstSvc Request (11361)
		private void Initial()
		{
			TransferInfo ti = this.Request("eqpt");
			List<EqptInfo> list = ti?.result == null ? null : JsonConvert.DeserializeObject<List<EqptInfo>>(ti.result);
			if (list != null)
				this.Dispatcher.BeginInvoke(new Action(() => this.Registered1.SetEqpts(list)));
			this.Request("reginfo");
			this.Request("viewinfo");
		}

		private TransferInfo Request(string action, object obj = null)
		{
			try
			{
				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
				{
					// register and owreg wait on the monitoring server, so allow more than its 5 s.
					socket.ReceiveTimeout = 30000;
					socket.Connect(IPAddress.Loopback, host_port);
					socket.Send(this.encoding.GetBytes(JsonConvert.SerializeObject(new TransferInfo { action = action, result = JsonConvert.SerializeObject(obj) })));
					return this.Receive(socket);
				}
			}
			catch (Exception) { return null; }
		}

		private RegInfo RequestReg(string action, RegInfo reg)
		{
			TransferInfo ti = this.Request(action, reg);
			return ti?.result == null ? null : JsonConvert.DeserializeObject<RegInfo>(ti.result);
		}
		#endregion // PCAsstSvc Request (11361)

		#region PCAsstSvc Push (11362)
		private void ViewSocket()
		{
			while (true)
			{
				try
				{
					using (Socket socket = this.listener.AcceptSocket())
					{
						socket.ReceiveTimeout = 5000;
						TransferInfo ti = this.Receive(socket);
						if (ti == null)
							continue;
						// Answer at once; PCAsstSvc waits for the reply, the UI work runs after.
						socket.Send(this.encoding.GetBytes(JsonConvert.SerializeObject(new TransferInfo { action = ti.action, result = "1" })));
						this.Dispatcher.BeginInvoke(new Action(() => this.ViewHandle(ti)));
					}
				}
				catch (Exception) { }
			}
		}

		private void ViewHandle(TransferInfo ti)
		{
			try
			{
				switch (ti.action?.ToLower())
				{
					case "viewinfo":
						// Replace assigns new hdds/ips lists through the setters, so the view is notified.
						JsonConvert.PopulateObject(ti.result, this.view, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
						break;
					case "reginfo":
						RegInfo reg = JsonConvert.DeserializeObject<RegInfo>(ti.result);
						if (reg != null)
							this.Registered1.RegInfo = reg;
						break;
					case "close":
						Application.Current.Shutdown();
						break;
				}
			}
			catch (Exception) { }
		}
		#endregion // PCAsstSvc Push (11362)

		/// <summary>
		/// One JSON per connection. The sender keeps its side open for the reply, so read until
		/// the bytes so far parse as a whole TransferInfo.
		/// </summary>
		private TransferInfo Receive(Socket socket)
		{
			byte[] data = new byte[socket.ReceiveBufferSize];
			using (MemoryStream ms = new MemoryStream())
			{
				int count;
				while ((count = socket.Receive(data)) > 0)
				{
					ms.Write(data, 0, count);
					try { return JsonConvert.DeserializeObject<TransferInfo>(this.encoding.GetString(ms.ToArray())); }
					catch (JsonException) { }
				}
			}
			return null;
		}

		#region Registered Event
		private async void Registered1_EventHandler(object sender, EventInfo e)
		{
			string action = e.Option == "Button1" ? "register" : e.Option == "Button2" ? "unregister" : null;
			if (action == null)
				return;
			// Values: TextBox1 (serial = TextBox2 + TextBox3), company number, PC number, installer
			// account, user name, password, the chosen EqptInfo, ComboBox2's index.
			EqptInfo eqpt = e.Values[6] as EqptInfo;
			RegInfo reg = new RegInfo
			{
				guid = this.Registered1.RegInfo?.guid,
				pc_id = this.Registered1.RegInfo?.pc_id,
				company_number = e.Values[1] as string,
				pc_number = e.Values[2] as string,
				installer_ac = e.Values[3] as string,
				user_name = e.Values[4] as string,
				installer_pw = e.Values[5] as string,
				eqpt_id = eqpt?.eqpt_id ?? 0,
				eqpt_name = eqpt?.eqpt_name
			};
			this.Registered1.IsEnabled = false;
			RegInfo reply = await Task.Run(() => this.RequestReg(action, reg));
			// result 0: the serial is taken; the message says by whom, the user may overwrite.
			if (action == "register" && reply != null && reply.result == 0
				&& MessageBox.Show(this, reply.message, this.Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
			{
				action = "owreg";
				reply = await Task.Run(() => this.RequestReg("owreg", reg));
			}
			if (reply != null)
			{
				this.Registered1.RegInfo = reply;
				if (action != "unregister" && reply.result != 0)
					this.Registered1.Clear();
			}
			this.Registered1.IsEnabled = true;
		}
		#endregion // Registered Event
	}
}
