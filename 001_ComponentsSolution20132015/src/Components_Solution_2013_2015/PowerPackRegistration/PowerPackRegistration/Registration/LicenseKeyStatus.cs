/*
 * Decides whether an organization holds a valid, unexpired license key for a feature and reports
 * Success, Status and ErrorMessage, which can also be written as JSON. Each constructor records
 * the organization, service and storage location, then runs GetStatus under a static lock, so a
 * caller that had to wait reuses the last result. A positive result from the last ten minutes is
 * trusted; otherwise the stored key is checked, and on failure a fetched key. A key is valid when
 * its RSA-decrypted signature matches the SHA-512 hash of the organization, feature and embedded
 * expiration date.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace TelriNia.Xrm.PowerPack.Registration
{
	[DataContract]
	public class LicenseKeyStatus
	{
		/// <summary>
		/// These are the three Status values. A failed check leaves Status null instead.
		/// </summary>
		public static readonly string REGISTERED = StringTable.Get(2137);

		public static readonly string NOTREGISTERED = StringTable.Get(2594);

		public static readonly string EXPIRED = StringTable.Get(2621);

		/// <summary>
		/// Serializes GetStatus across threads. s_lksLastResult holds the instance that last ran
		/// DetermineStatus under this lock, so waiting callers can copy it.
		/// </summary>
		protected static object s_objDetermineStatusLock = new object();

		protected static LicenseKeyStatus s_lksLastResult = null;

		/// <summary>
		/// RSA public key built from a Base64 modulus and exponent held as table strings. Both are
		/// read as unsigned big-endian magnitudes, and the key is used only to decrypt license
		/// signatures.
		/// </summary>
		private static readonly RsaKeyParameters s_rsaPublicKey = new RsaKeyParameters(false, new BigInteger(1, Convert.FromBase64String(StringTable.Get(2636))), new BigInteger(1, Convert.FromBase64String(StringTable.Get(2982))));

		protected bool m_bSuccess = false;

		protected string m_strStatus = null;

		protected string m_strErrorMessage = null;

		protected string m_strLicenseKey = null;

		protected ConfigEntityInfo m_ceinfoLicenseKey = null;

		protected string m_strFeatureCode = null;

		protected IPluginExecutionContext zm_ctxt = null;

		protected Guid m_idOrg = Guid.Empty;

		protected string m_strUniqueOrgName = null;

		protected IOrganizationService m_svc = null;

		/// <summary>
		/// Positive results are trusted for ten minutes. s_dtLastPositiveResult starts at MinValue,
		/// so the first check in a process reads storage.
		/// </summary>
		protected static readonly TimeSpan s_tsTrustLastPositiveResult = new TimeSpan(0, 10, 0);

		protected static DateTime s_dtLastPositiveResult = DateTime.MinValue;

		protected static object s_objLockLastPosResult = new object();

		/// <summary>
		/// The empty setter gives the JSON serializer the set accessor a data member needs, while
		/// the value stays tied to m_bSuccess. Status and ErrorMessage work the same way.
		/// </summary>
		[DataMember]
		public bool Success
		{
			get
			{
				return this.m_bSuccess;
			}
			set
			{
			}
		}

		[DataMember]
		public string Status
		{
			get
			{
				return this.m_strStatus;
			}
			set
			{
			}
		}

		[DataMember]
		public string ErrorMessage
		{
			get
			{
				return this.m_strErrorMessage;
			}
			set
			{
			}
		}

		/// <summary>
		/// True only for a completed check whose status is REGISTERED. A failure, NOTREGISTERED or
		/// EXPIRED all give false.
		/// </summary>
		public bool CurrentRegistrationConfirmed
		{
			get
			{
				return this.m_bSuccess && this.m_strStatus == LicenseKeyStatus.REGISTERED;
			}
		}

		/// <summary>
		/// A failure returns ErrorMessage. A successful NOTREGISTERED or EXPIRED check returns its
		/// own table text, and REGISTERED returns null.
		/// </summary>
		public string StatusMessage
		{
			get
			{
				bool flag = this.Success;
				string result;
				if (flag)
				{
					flag = (this.Status == LicenseKeyStatus.NOTREGISTERED);
					if (flag)
					{
						result = StringTable.Get(1869);
					}
					else
					{
						flag = (this.Status == LicenseKeyStatus.EXPIRED);
						if (flag)
						{
							result = StringTable.Get(1968);
						}
						else
						{
							result = null;
						}
					}
				}
				else
				{
					result = this.ErrorMessage;
				}
				return result;
			}
		}

		/// <summary>
		/// Each constructor fills the fields and then runs the full check, so constructing an
		/// instance can query storage and block on the static lock.
		/// </summary>
		public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr)
		{
			this.SetInternalVariables(ceinfoLicenseKey, strFeatureCode, pvdr, null);
			this.GetStatus();
		}

		public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, Guid idOrg, string strUniqueOrgName, IOrganizationService svc)
		{
			this.SetInternalVariables(ceinfoLicenseKey, strFeatureCode, idOrg, strUniqueOrgName, svc);
			this.GetStatus();
		}

		public LicenseKeyStatus(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud caller)
		{
			this.SetInternalVariables(ceinfoLicenseKey, strFeatureCode, pvdr, caller);
			this.GetStatus();
		}

		/// <summary>
		/// Throws NoCurrentRegistrationException carrying StatusMessage unless the check succeeds
		/// with REGISTERED. Expired, unregistered and failed checks all throw.
		/// </summary>
		public static void ConfirmRegistration(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr)
		{
			LicenseKeyStatus licenseKeyStatus = new LicenseKeyStatus(ceinfoLicenseKey, strFeatureCode, pvdr);
			bool flag = !licenseKeyStatus.CurrentRegistrationConfirmed;
			if (flag)
			{
				throw new NoCurrentRegistrationException(licenseKeyStatus.StatusMessage);
			}
		}

		public static void ConfirmRegistration(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, Guid idOrg, string strUniqueOrgName, IOrganizationService svc)
		{
			LicenseKeyStatus licenseKeyStatus = new LicenseKeyStatus(ceinfoLicenseKey, strFeatureCode, idOrg, strUniqueOrgName, svc);
			bool flag = !licenseKeyStatus.CurrentRegistrationConfirmed;
			if (flag)
			{
				throw new NoCurrentRegistrationException(licenseKeyStatus.StatusMessage);
			}
		}

		/// <summary>
		/// Checks only the signature against the given organization and feature, then returns the
		/// embedded date. It does not compare that date to the current time, and it throws on a bad
		/// key.
		/// </summary>
		public static DateTime ValidateKeyGetExpirationDate(string strLicenseKey, Guid idOrg, string strUniqueOrgName, string strFeatureCode)
		{
			return LicenseKeyStatus.ValidateKeyGetExpirationDateBouncyCastle(strLicenseKey, idOrg, strUniqueOrgName, strFeatureCode);
		}

		/// <summary>
		/// Serializes the three data members using the runtime type. The stream is rewound so that
		/// reading starts at the written text.
		/// </summary>
		public string ToJSONString()
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				DataContractJsonSerializer serializer = new DataContractJsonSerializer(this.GetType());
				serializer.WriteObject(memoryStream, this);
				memoryStream.Position = 0L;
				using (StreamReader streamReader = new StreamReader(memoryStream))
				{
					return streamReader.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Defaults a null NameFieldValue on the caller's own ConfigEntityInfo object and takes the
		/// organization id and name from the plugin context. It creates the organization service by
		/// passing null as the user id.
		/// </summary>
		protected void SetInternalVariables(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud caller)
		{
			this.m_ceinfoLicenseKey = ceinfoLicenseKey;
			bool flag = this.m_ceinfoLicenseKey.NameFieldValue == null;
			if (flag)
			{
				this.m_ceinfoLicenseKey.NameFieldValue = StringTable.Get(2067);
			}
			this.m_strFeatureCode = strFeatureCode;
			IOrganizationServiceFactory organizationServiceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
			IPluginExecutionContext pluginExecutionContext = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
			this.m_idOrg = pluginExecutionContext.OrganizationId;
			this.m_strUniqueOrgName = pluginExecutionContext.OrganizationName;
			this.m_svc = organizationServiceFactory.CreateOrganizationService(null);
			this.LicenseKeyCaller = caller;
		}

		/// <summary>
		/// Unlike the provider overload, this one leaves a null NameFieldValue as it is.
		/// </summary>
		protected void SetInternalVariables(ConfigEntityInfo ceinfoLicenseKey, string strFeatureCode, Guid idOrg, string strUniqueOrgName, IOrganizationService svc)
		{
			this.m_ceinfoLicenseKey = ceinfoLicenseKey;
			this.m_strFeatureCode = strFeatureCode;
			this.m_idOrg = idOrg;
			this.m_strUniqueOrgName = strUniqueOrgName;
			this.m_svc = svc;
			this.LicenseKeyCaller = null;
		}

		/// <summary>
		/// TryEnter with no timeout returns at once. The thread that gets the lock runs a fresh
		/// check and publishes itself as the last result. A thread that finds the lock busy blocks
		/// on Enter, then copies the published result, running its own check only if none exists
		/// yet. The finally block releases the lock only if it was taken.
		/// </summary>
		protected void GetStatus()
		{
			bool flag = false;
			try
			{
				Monitor.TryEnter(LicenseKeyStatus.s_objDetermineStatusLock, ref flag);
				bool flag2 = flag;
				if (flag2)
				{
					this.DetermineStatus();
					LicenseKeyStatus.s_lksLastResult = this;
				}
				else
				{
					Monitor.Enter(LicenseKeyStatus.s_objDetermineStatusLock, ref flag);
					flag2 = flag;
					if (flag2)
					{
						flag2 = (LicenseKeyStatus.s_lksLastResult == null);
						if (flag2)
						{
							this.DetermineStatus();
							LicenseKeyStatus.s_lksLastResult = this;
						}
						else
						{
							this.m_bSuccess = LicenseKeyStatus.s_lksLastResult.Success;
							this.m_strStatus = LicenseKeyStatus.s_lksLastResult.Status;
							this.m_strErrorMessage = LicenseKeyStatus.s_lksLastResult.ErrorMessage;
						}
					}
					else
					{
						this.m_bSuccess = false;
						this.m_strErrorMessage = StringTable.Get(2082);
					}
				}
			}
			finally
			{
				bool flag2 = flag;
				if (flag2)
				{
					Monitor.Exit(LicenseKeyStatus.s_objDetermineStatusLock);
				}
			}
		}

		/// <summary>
		/// Order of checks: a recent positive result, then the stored key, then a fetched key that
		/// is non-null and differs from the key just checked. Each REGISTERED outcome restarts the
		/// ten-minute window. Exceptions from the fetch are not caught here, so they leave through
		/// GetStatus and the constructor.
		/// </summary>
		protected void DetermineStatus()
		{
			bool flag = LicenseKeyStatus.HadRecentPositiveResult();
			if (flag)
			{
				this.m_bSuccess = true;
				this.m_strStatus = LicenseKeyStatus.REGISTERED;
			}
			else
			{
				this.CheckLicenseKey(null);
				flag = (this.Status == LicenseKeyStatus.REGISTERED);
				if (flag)
				{
					LicenseKeyStatus.SetLastPositiveResult();
				}
				else
				{
					string text = this.UpdateLicenseKeyFromCloud();
					flag = (text != null && text != this.m_strLicenseKey);
					if (flag)
					{
						this.CheckLicenseKey(text);
					}
					flag = (this.m_strStatus == LicenseKeyStatus.REGISTERED);
					if (flag)
					{
						LicenseKeyStatus.SetLastPositiveResult();
					}
				}
			}
		}

		/// <summary>
		/// A given key is checked directly; with null, the stored key is read first. The check ends
		/// with Success true and a status, or, on any exception, with Success false, the exception
		/// message and a null status.
		/// </summary>
		protected void CheckLicenseKey(string strLicenseKey)
		{
			try
			{
				bool flag = strLicenseKey != null;
				if (flag)
				{
					this.m_strLicenseKey = strLicenseKey;
				}
				else
				{
					// Reads the key field of rows whose name field equals NameFieldValue, sorted
					// descending on a table-named attribute. The first row supplies the key, and
					// the later rows are deleted, with delete failures ignored.
					QueryExpression queryExpression = new QueryExpression(this.m_ceinfoLicenseKey.EntityName);
					queryExpression.ColumnSet = new ColumnSet(new string[]
					{
						this.m_ceinfoLicenseKey.ValueField
					});
					queryExpression.Criteria.AddCondition(new ConditionExpression(this.m_ceinfoLicenseKey.NameField, ConditionOperator.Equal, this.m_ceinfoLicenseKey.NameFieldValue));
					queryExpression.AddOrder(StringTable.Get(2158), OrderType.Descending);
					EntityCollection entityCollection = this.m_svc.RetrieveMultiple(queryExpression);
					// No row, or a first row without the key field, counts as a successful
					// NOTREGISTERED check, and so does a null key value.
					flag = (entityCollection.Entities.Count != 0 && entityCollection.Entities[0].Contains(this.m_ceinfoLicenseKey.ValueField));
					if (flag)
					{
						this.m_strLicenseKey = entityCollection.Entities[0].GetAttributeValue<string>(this.m_ceinfoLicenseKey.ValueField);
						flag = (this.m_strLicenseKey == null);
						if (flag)
						{
							this.m_bSuccess = true;
							this.m_strStatus = LicenseKeyStatus.NOTREGISTERED;
							return;
						}
						for (int i = 1; i < entityCollection.Entities.Count; i++)
						{
							try
							{
								this.m_svc.Delete(this.m_ceinfoLicenseKey.EntityName, entityCollection.Entities[i].Id);
							}
							catch (Exception)
							{
							}
						}
					}
					else
					{
						this.m_bSuccess = true;
						this.m_strStatus = LicenseKeyStatus.NOTREGISTERED;
						return;
					}
				}
				DateTime d = this.ValidateKeyGetExpirationDateBouncyCastle();
				this.m_bSuccess = true;
				// A date equal to the current UTC time still counts as REGISTERED, because
				// CompareTo is negative only once the date has passed.
				this.m_strStatus = ((d.CompareTo(DateTime.UtcNow) >= 0) ? LicenseKeyStatus.REGISTERED : LicenseKeyStatus.EXPIRED);
			}
			catch (Exception e)
			{
				this.m_bSuccess = false;
				this.m_strErrorMessage = e.Message;
				this.m_strStatus = null;
			}
		}

		protected DateTime ValidateKeyGetExpirationDateBouncyCastle()
		{
			return LicenseKeyStatus.ValidateKeyGetExpirationDateBouncyCastle(this.m_strLicenseKey, this.m_idOrg, this.m_strUniqueOrgName, this.m_strFeatureCode);
		}

		/// <summary>
		/// Rebuilds the signed bytes from the caller's organization and feature plus the expiration
		/// date taken from the key itself, then hashes them with SHA-512. It decrypts the signature
		/// with the public key and removes the PKCS#1 padding. A mismatch throws with a table
		/// message; malformed Base64 or bad padding throws from those calls.
		/// </summary>
		protected static DateTime ValidateKeyGetExpirationDateBouncyCastle(string strLicenseKey, Guid idOrg, string strUniqueOrgName, string strFeatureCode)
		{
			LicenseKey licenseKey = new LicenseKey(strLicenseKey);
			LicenseInfo newInfo = new LicenseInfo();
			newInfo.OrgId = idOrg;
			newInfo.OrgUniqueName = strUniqueOrgName;
			newInfo.FeatureCode = strFeatureCode;
			newInfo.ExpirationDate = licenseKey.ExpirationDate;
			LicenseInfo licenseInfo = newInfo;
			byte[] array = licenseInfo.ToByteArray();
			Sha512Digest sha512Digest = new Sha512Digest();
			sha512Digest.BlockUpdate(array, 0, array.Length);
			byte[] array2 = new byte[sha512Digest.GetDigestSize()];
			sha512Digest.DoFinal(array2, 0);
			Pkcs1Encoding pkcs1Encoding = new Pkcs1Encoding(new RsaEngine());
			pkcs1Encoding.Init(false, LicenseKeyStatus.s_rsaPublicKey);
			byte[] array3 = pkcs1Encoding.ProcessBlock(licenseKey.Signature, 0, licenseKey.Signature.Length);
			bool flag = !LicenseKeyStatus.DigestsAreEqual(array2, array3);
			if (flag)
			{
				throw new Exception(StringTable.Get(2179));
			}
			return licenseKey.ExpirationDate;
		}

		/// <summary>
		/// Allows the decrypted block to be shorter than the digest if the missing leading digest
		/// bytes are zero. Example: a 64-byte digest and a 62-byte block give num 2, so digest[0]
		/// and digest[1] must be 0, and digest[2] is compared with decrypted[0].
		/// </summary>
		protected static bool DigestsAreEqual(byte[] abytDigest, byte[] abytDecryptedSignature)
		{
			int num = abytDigest.Length - abytDecryptedSignature.Length;
			for (int i = 0; i < abytDigest.Length; i++)
			{
				bool flag = i < num;
				if (flag)
				{
					flag = (abytDigest[i] != 0);
					if (flag)
					{
						return false;
					}
				}
				else
				{
					flag = (abytDigest[i] != abytDecryptedSignature[i - num]);
					if (flag)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Optional source of replacement keys. When it is null, UpdateLicenseKeyFromCloud uses the
		/// extension-record path.
		/// </summary>
		public IGetLicenseKeyFromCloud LicenseKeyCaller { get; set; }

		/// <summary>
		/// With a caller set, the fetched key goes to SaveLicenseKey before it is returned, so it
		/// is saved even if it later fails validation.
		/// </summary>
		protected string UpdateLicenseKeyFromCloud()
		{
			string result;
			if (this.LicenseKeyCaller != null)
			{
				string text = this.LicenseKeyCaller.CloudCallGetLicenseKey();
				this.LicenseKeyCaller.SaveLicenseKey(text);
				result = text;
			}
			else
			{
				result = this.UpdateKeyFromPOExtension();
			}
			return result;
		}

		/// <summary>
		/// Requires exactly one row matching two table-named name and value conditions, then reads
		/// that row's key field as JSON and returns the response's LicenseKey. Zero or several
		/// rows, a missing field or an unsuccessful response all throw.
		/// </summary>
		protected string UpdateKeyFromPOExtension()
		{
			QueryExpression queryExpression = new QueryExpression(this.m_ceinfoLicenseKey.EntityName);
			queryExpression.ColumnSet = new ColumnSet(new string[]
			{
				this.m_ceinfoLicenseKey.ValueField
			});
			queryExpression.Criteria.AddCondition(new ConditionExpression(this.m_ceinfoLicenseKey.NameField, ConditionOperator.Equal, StringTable.Get(2220)));
			queryExpression.Criteria.AddCondition(new ConditionExpression(this.m_ceinfoLicenseKey.ValueField, ConditionOperator.Equal, StringTable.Get(2263)));
			EntityCollection entityCollection = this.m_svc.RetrieveMultiple(queryExpression);
			bool flag = entityCollection.Entities.Count != 1;
			if (flag)
			{
				throw new Exception(string.Concat(new object[]
				{
					StringTable.Get(2292),
					entityCollection.Entities.Count,
					StringTable.Get(2397)
				}));
			}
			Entity entity = entityCollection.Entities[0];
			flag = !entity.Contains(this.m_ceinfoLicenseKey.ValueField);
			if (flag)
			{
				throw new Exception(StringTable.Get(2416));
			}
			UpdateKeyResponse updateKeyResponse = UpdateKeyResponse.DeserializeJSON(entity.GetAttributeValue<string>(this.m_ceinfoLicenseKey.ValueField));
			flag = !updateKeyResponse.Success;
			if (flag)
			{
				throw new Exception(StringTable.Get(2531) + updateKeyResponse.ErrorMessage);
			}
			return updateKeyResponse.LicenseKey;
		}

		/// <summary>
		/// Example: a positive result four minutes ago gives a 4-minute span, under 10 minutes, so
		/// this returns true. It uses local time, as SetLastPositiveResult does.
		/// </summary>
		protected static bool HadRecentPositiveResult()
		{
			TimeSpan timeSpan = TimeSpan.MinValue;
			bool lockTaken = false;
			object obj = null;
			try
			{
				Monitor.Enter(obj = LicenseKeyStatus.s_objLockLastPosResult, ref lockTaken);
				timeSpan = DateTime.Now.Subtract(LicenseKeyStatus.s_dtLastPositiveResult);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
			return timeSpan < LicenseKeyStatus.s_tsTrustLastPositiveResult;
		}

		/// <summary>
		/// Writes the time under its own lock, separate from the status lock, so it can run while
		/// GetStatus holds that lock.
		/// </summary>
		protected static void SetLastPositiveResult()
		{
			bool lockTaken = false;
			object obj = null;
			try
			{
				Monitor.Enter(obj = LicenseKeyStatus.s_objLockLastPosResult, ref lockTaken);
				LicenseKeyStatus.s_dtLastPositiveResult = DateTime.Now;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
		}
	}
}
