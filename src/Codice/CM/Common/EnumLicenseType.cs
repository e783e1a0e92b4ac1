/*
 * License kinds whose Description attributes supply display text: unlimited, limited by days, or
 * limited by date.
 */
using System.ComponentModel;

namespace Codice.CM.Common
{
	public enum EnumLicenseType
	{
		[Description( "Unlimited" )]
		eltUnlimited = 0,
		[Description( "Limited by days" )]
		eltLimitedDays,
		[Description( "Limited by date" )]
		eltLimitedDate
	}
}
