/*
 * Holds the organization, feature and expiration date a license is bound to, and turns them into
 * the exact byte sequence whose SHA-512 hash is checked against the license signature.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TelriNia.Xrm.PowerPack.Registration
{
	public class LicenseInfo
	{
		private Guid _orgId;

		private string _orgUniqueName;

		private string _featureCode;

		private DateTime _expirationDate;

		public Guid OrgId
		{
			get
			{
				return this._orgId;
			}
			set
			{
				this._orgId = value;
			}
		}

		public string OrgUniqueName
		{
			get
			{
				return this._orgUniqueName;
			}
			set
			{
				this._orgUniqueName = value;
			}
		}

		public string FeatureCode
		{
			get
			{
				return this._featureCode;
			}
			set
			{
				this._featureCode = value;
			}
		}

		public DateTime ExpirationDate
		{
			get
			{
				return this._expirationDate;
			}
			set
			{
				this._expirationDate = value;
			}
		}

		/// <summary>
		/// Layout: 16 Guid bytes, then 8 bytes of ExpirationDate.ToBinary in platform byte order,
		/// then UTF-16 little-endian text of the feature code, a table separator and the org name,
		/// with no byte-order mark. Any change to this layout changes the hash and so the
		/// verification result.
		/// </summary>
		public byte[] ToByteArray()
		{
			List<byte> list = new List<byte>();
			list.AddRange(this.OrgId.ToByteArray());
			list.AddRange(BitConverter.GetBytes(this.ExpirationDate.ToBinary()));
			UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
			list.AddRange(unicodeEncoding.GetBytes(this.FeatureCode + StringTable.Get(2991) + this.OrgUniqueName));
			return list.ToArray();
		}
	}
}
