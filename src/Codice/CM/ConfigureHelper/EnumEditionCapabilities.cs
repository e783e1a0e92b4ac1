/*
 * Edition capability flags; Windows is 0, so it can never be cleared from a value, and
 * HasFlag(Windows) is always true.
 */
using System;

namespace Codice.CM.ConfigureHelper
{
	[Flags]
	public enum EnumEditionCapabilities
	{
		Windows = 0,
		OtherOS = 1,
		Selector = 2,
		UnlimitedUsers = 4,
		Extensions = 8,
		Permissions = 16,
		MainBranches = 32,
		FirebirdEmbedded = 64,
		FirebirdNotEmbedded = 128,
		Postgresql = 256,
		SqlLite = 512,
		SqlServer = 1024,
		Replication = 2048,
		MySql=4096
	}
}
