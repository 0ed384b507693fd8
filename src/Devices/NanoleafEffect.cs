/*
 * Represents one saved effect of a Nanoleaf controller as a button device; pressing it asks the
 * owning controller to select that effect by name. The controller creates these while reading its
 * effects list, calls reSaved when the effect leaves or returns to that list, and sets isAvailable
 * from the saved flag and its online state.
 */
#region using
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;
#endregion
namespace SOLNOTEC.Devices
{
	public class NanoleafEffect : SOLNOTECButtonDevice
	{
		#region Fields
		private NanoleafController _Controller;
		private string _Effect = string.Empty;
		private bool _isSaved = true;
		#endregion

		#region Properties
		/// <summary>
		/// Controller holding this instance
		/// </summary>
		public NanoleafController Controller { get { return _Controller; } private set { _Controller = value; } }
		/// <summary>
		/// Name of effect
		/// </summary>
		public string Effect { get { return _Effect; } private set { _Effect = value; } }
		/// <summary>
		/// Flag that this effect is in the controllers saved effects list
		/// </summary>
		public bool isSaved { get { return _isSaved; }}
		#endregion
		#region Constructor
		internal NanoleafEffect(NanoleafController controller, string effect)
		{
			this.Controller = controller;
			this.Effect = effect;
			ID = ((controller.Serial != string.Empty) ? controller.Serial : controller.Address) + "," + effect;
			this.Address = controller.Address;
			this.Name = controller.Name + "," + effect;
			Manufacturer = "Nanoleaf";
			Model = "Button";
			isAvailable = true;
			isInitialized = true;
		}

		public override string ToString()
		{
			return $"[NanoleafEffect: ID={ID}, Name={Name}" + (isAvailable ? "" : ", Offline") + "]";
		}
		#endregion
		#region Actions
		/// <summary>
		/// Called by the controller only when the listing differs from the current flag.
		/// </summary>
		internal void reSaved(bool isSaved)
		{
			this._isSaved = isSaved;
		}

		/// <summary>
		/// Button Press
		/// </summary>
		public override void setPress()
		{
			onConsole?.Invoke("setPress():" + this.Name + " => selecting this effect");
			// The bool from setEffect is dropped; it is false when the controller is unpaired or
			// the request fails.
			this.Controller.setEffect(this.Effect);
		}
		#endregion
	}
}
