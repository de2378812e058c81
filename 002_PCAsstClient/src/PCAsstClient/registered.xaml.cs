/*
 * A registration form that reports its field values to its host through one event, tagged with the
 * name of the clicked button. Initialize must be called once after construction, because the key
 * and click handlers are wired there and not in the constructor. SetEqpts supplies the equipment
 * list and selects its first entry, and Clear empties the text fields and password.
 */
namespace PCAsstClient
{
	using System;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using DataClass;

	public partial class Registered : UserControl
	{
		#region UserControl Event
		internal event EventHandler<EventInfo> EventHandler;
		protected virtual void OnEvent(string Option, params object[] Values)
		{
			this.EventHandler?.Invoke(this, new EventInfo(Option, Values));
		}
		#endregion // UserControl Event

		#region UserControl DependencyProperty Field
		/// <summary>
		/// The default RegInfo and List objects in the metadata are shared by every Registered
		/// instance until each one is assigned its own.
		/// </summary>
		public static readonly DependencyProperty RegInfoProperty = DependencyProperty.Register("RegInfo", typeof(RegInfo), typeof(Registered), new PropertyMetadata(new RegInfo()));
		public static readonly DependencyProperty ListProperty = DependencyProperty.Register("List", typeof(List<EqptInfo>), typeof(Registered), new PropertyMetadata(new List<EqptInfo>()));
		#endregion // UserControl DependencyProperty Field

		#region UserControl DependencyProperty Property
		internal RegInfo RegInfo
		{
			set { SetValue(RegInfoProperty, value); }
			get { return (RegInfo)GetValue(RegInfoProperty); }
		}
		internal List<EqptInfo> List
		{
			set { SetValue(ListProperty, value); }
			get { return (List<EqptInfo>)GetValue(ListProperty); }
		}
		#endregion // UserControl DependencyProperty Property

		public Registered()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Calling this more than once attaches the handlers again, so each click would raise the
		/// event several times.
		/// </summary>
		public void Initialize()
		{
			this.TextBox2.KeyUp += new KeyEventHandler(TextBox_KeyUp);
			this.TextBox3.KeyUp += new KeyEventHandler(TextBox_KeyUp);
			this.Button1.Click += new RoutedEventHandler(Button_Click);
			this.Button2.Click += new RoutedEventHandler(Button_Click);
		}
		private void TextBox_KeyUp(object sender, KeyEventArgs e)
		{
			// Keeps TextBox1 equal to TextBox2 followed by TextBox3, so "ab" and "12" give "ab12".
			this.TextBox1.Text = this.TextBox2.Text + this.TextBox3.Text;
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			var btn = sender as Button;
			if (btn == null)
				return;
			// Values keep a fixed order: five trimmed texts, the untrimmed password, ComboBox1's
			// SelectedValue, then ComboBox2's SelectedIndex, which is -1 when nothing is selected.
			OnEvent(btn.Name, new object[] { this.TextBox1.Text.Trim(), this.TextBox2.Text.Trim(), this.TextBox3.Text.Trim(), this.TextBox4.Text.Trim(), this.TextBox5.Text.Trim(), this.PasswordBox1.Password, this.ComboBox1.SelectedValue, this.ComboBox2.SelectedIndex });
		}

		public void Clear()
		{
			// Leaves both combo box selections unchanged.
			this.TextBox1.Text = this.TextBox2.Text = this.TextBox3.Text = this.TextBox4.Text = this.TextBox5.Text = this.PasswordBox1.Password = null;
		}

		// Binding Function
		internal void SetEqpts(List<EqptInfo> _list)
		{
			this.List = _list;
			// Selects the first equipment entry after the list is replaced.
			this.ComboBox1.SelectedIndex = 0;
		}
	}
}
