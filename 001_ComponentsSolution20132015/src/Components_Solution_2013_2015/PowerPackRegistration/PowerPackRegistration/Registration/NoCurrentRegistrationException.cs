/*
 * Thrown by ConfirmRegistration, carrying the status message, when registration isn't confirmed.
 */
using System;

namespace TelriNia.Xrm.PowerPack.Registration
{
	public class NoCurrentRegistrationException : Exception
	{
		public NoCurrentRegistrationException(string strMessage) : base(strMessage)
		{
		}
	}
}
