/*
 * Names where a license key is stored: the entity to query, the field holding the key, and a name
 * field whose value picks the row.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
	public class ConfigEntityInfo
	{
		private string _entityName;

		private string _valueField;

		private string _nameField;

		private string _nameFieldValue;

		public string EntityName
		{
			get
			{
				return this._entityName;
			}
			set
			{
				this._entityName = value;
			}
		}

		public string ValueField
		{
			get
			{
				return this._valueField;
			}
			set
			{
				this._valueField = value;
			}
		}

		public string NameField
		{
			get
			{
				return this._nameField;
			}
			set
			{
				this._nameField = value;
			}
		}

		/// <summary>
		/// When this is null, the provider-based LicenseKeyStatus setup fills it with a default
		/// table string.
		/// </summary>
		public string NameFieldValue
		{
			get
			{
				return this._nameFieldValue;
			}
			set
			{
				this._nameFieldValue = value;
			}
		}
	}
}
