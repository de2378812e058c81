/*
 * Holds the data a view shows about one machine, its connection state and its disks. Each property
 * setter stores the value and then raises PropertyChanged with the property's name, so bound
 * listeners refresh. The hdds, ips, dealer_name and dealer_service_tel setters also raise a second
 * notification named "List". Adding to or removing from a list already assigned raises nothing,
 * because List<T> sends no notifications; only assigning a new list does.
 */
namespace DataClass
{
	using System.Collections.Generic;
	using System.ComponentModel;

	/// <summary>
	/// Root view model; a new instance has empty hdds and ips lists and null for every other
	/// reference field.
	/// </summary>
	public class ViewInfo : INotifyPropertyChanged
	{
		#region PropertyChangedEventHandler implement
		public virtual event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raises PropertyChanged only if a handler is attached, so raising with no subscribers is
		/// harmless.
		/// </summary>
		private void OnPropertyRaised(string propertyname)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyname));
		}
		#endregion // PropertyChangedEventHandler implement

		#region ViewModel Field

		/// <summary>
		/// Backing fields start null or false until a caller assigns the matching property.
		/// </summary>
		private string _number  = null;
		private string _number_alarm = null;
		private string _user = null;
		private string _installer = null;
		private string _os = null;
		private string _version = null;
		private bool _is_connected = false;
		private TextInfo _cpu_load = null;
		private TextInfo _cpu_temp = null;
		private TextInfo _ram_load = null;
		private List<HDD> _hdds = null;
		private List<TextInfo> _ips = null;
		private string _dealer_name = null;
		private string _dealer_service_tel = null;

		#endregion  // ViewModel Field

		#region ViewModel Property

		public string number
		{
			get { return _number; }
			// Raises the notification even when the new value equals the old one.
			set { _number = value; OnPropertyRaised("number"); }
		}
		public string number_alarm
		{
			get { return _number_alarm; }
			set { _number_alarm = value; OnPropertyRaised("number_alarm"); }
		}
		public string user
		{
			get { return _user; }
			set { _user = value; OnPropertyRaised("user"); }
		}
		public string installer
		{
			get { return _installer; }
			set { _installer = value; OnPropertyRaised("installer"); }
		}
		public string os
		{
			get { return _os; }
			set { _os = value; OnPropertyRaised("os"); }
		}
		public string version
		{
			get { return _version; }
			set { _version = value; OnPropertyRaised("version"); }
		}
		public bool is_connected
		{
			get { return _is_connected; }
			set { _is_connected = value; OnPropertyRaised("is_connected"); }
		}

		public TextInfo cpu_load
		{
			get { return _cpu_load; }
			set { _cpu_load = value; OnPropertyRaised("cpu_load"); }
		}
		public TextInfo cpu_temp
		{
			get { return _cpu_temp; }
			set { _cpu_temp = value; OnPropertyRaised("cpu_temp"); }
		}
		public TextInfo ram_load
		{
			get { return _ram_load; }
			set { _ram_load = value; OnPropertyRaised("ram_load"); }
		}
		public List<HDD> hdds
		{
			get { return _hdds; }
			// Raises "List" after "ips" or "hdds", so a listener watching only that name updates
			// whenever any of these four properties is replaced.
			set { _hdds = value; OnPropertyRaised("hdds"); OnPropertyRaised("List"); }
		}
		public List<TextInfo> ips
		{
			get { return _ips; }
			set { _ips = value; OnPropertyRaised("ips"); OnPropertyRaised("List"); }
		}
		public string dealer_name
		{
			get { return _dealer_name; }
			set { _dealer_name = value; OnPropertyRaised("dealer_name"); OnPropertyRaised("List"); }
		}
		public string dealer_service_tel
		{
			get { return _dealer_service_tel; }
			set { _dealer_service_tel = value; OnPropertyRaised("dealer_service_tel"); OnPropertyRaised("List"); }
		}
		#endregion // ViewModel Property

		/// <summary>
		/// Assigns the lists through the properties; no handler can be attached yet, so the
		/// notifications go nowhere.
		/// </summary>
		public ViewInfo()
		{
			this.hdds = new List<HDD>();
			this.ips = new List<TextInfo>();
		}
	}
	/// <summary>
	/// View model for one disk; space starts as an empty list, while name, temp and health stay
	/// null until set.
	/// </summary>
	public class HDD : INotifyPropertyChanged
	{
		#region PropertyChangedEventHandler implement
		public virtual event PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyRaised(string propertyname)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyname));
		}
		#endregion // PropertyChangedEventHandler implement

		#region ViewModel Field

		private TextInfo _name = null;
		private List<TextInfo> _space = null;
		private TextInfo _temp = null;
		private TextInfo _health = null;

		#endregion  // ViewModel Field

		#region ViewModel Property

		public TextInfo name
		{
			get { return _name; }
			set { _name = value; OnPropertyRaised("name"); }
		}
		public List<TextInfo> space
		{
			get { return _space; }
			set { _space = value; OnPropertyRaised("space"); }
		}
		public TextInfo temp
		{
			get { return _temp; }
			set { _temp = value; OnPropertyRaised("temp"); }
		}
		public TextInfo health
		{
			get { return _health; }
			set { _health = value; OnPropertyRaised("health"); }
		}
		#endregion // ViewModel Property

		public HDD()
		{
			this.space = new List<TextInfo>();
		}
	}
}
