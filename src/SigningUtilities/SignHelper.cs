/*
 * Declares per-key signing settings and the action for each: skip, sign or strip.
 */
using System;

namespace DALRORO.SigningUtilities
{
	public interface ISigningSetting
	{
		byte[] PublicKey { get; set; }
		string UsedBy { get; set; }

		SigningAction Action { get; set; }
		string KeyContainer { get; set; }
	}

	public enum SigningAction
	{
		Skip = 0, Sign, Strip,
	}


}
