/*
 * Converts a Base64 license key to and from its parts: an 8-byte binary expiration date followed
 * by the signature, which is all the remaining bytes.
 */
using System;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.Registration
{
	public class LicenseKey
	{
		private DateTime _expirationDate;

		private byte[] _signature;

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

		public byte[] Signature
		{
			get
			{
				return this._signature;
			}
			set
			{
				this._signature = value;
			}
		}

		public string KeyString
		{
			get
			{
				return Convert.ToBase64String(this.ToByteArray());
			}
			set
			{
				this.ParseByteArray(Convert.FromBase64String(value));
			}
		}

		public LicenseKey()
		{
		}

		public LicenseKey(string strKey)
		{
			this.ParseByteArray(Convert.FromBase64String(strKey));
		}

		/// <summary>
		/// Signature must be set before calling this, because AddRange throws on a null collection.
		/// </summary>
		public byte[] ToByteArray()
		{
			List<byte> list = new List<byte>();
			list.AddRange(BitConverter.GetBytes(this.ExpirationDate.ToBinary()));
			list.AddRange(this.Signature);
			return list.ToArray();
		}

		/// <summary>
		/// Needs at least 8 bytes. The first 8 decode the date and the rest, possibly empty, become
		/// Signature; for example, 136 bytes yield a 128-byte signature.
		/// </summary>
		public void ParseByteArray(byte[] bytes)
		{
			this.ExpirationDate = DateTime.FromBinary(BitConverter.ToInt64(bytes, 0));
			this.Signature = new byte[bytes.Length - 8];
			Array.Copy(bytes, 8, this.Signature, 0, bytes.Length - 8);
		}
	}
}
