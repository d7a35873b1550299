/*
 * Defines device visibility options and byte-valued statistic modes; three statistic stages are
 * marked obsolete, and Custom stands apart at 200.
 */
using System;

namespace Lorralor.Assemble.ViewModel.Connect
{
	public enum DeviceVisibility
	{
		Web = 0,
		Mobile = 1,
		WebAndMobile = 2,
		NotWeb = 3
	}
	public enum StatisticModes : byte
	{
		None = 0,
		Stage1 = 1,
		Stage2 = 2,
		Stage3 = 3,
		[Obsolete] Stage4 = 4,
		[Obsolete] Stage5 = 5,
		[Obsolete] Stage6 = 6,
		EA = 7,
		DIDOEvent = 8,
		Custom = 200
	}
}
