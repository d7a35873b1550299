/*
 * Port base types stored as 16-bit unsigned values: Logic or Basic.
 */
using System;

namespace Lorralor.Assemble.ViewModel.Visualization
{
	public enum PortBaseType : UInt16
	{
		Logic = 0,
		Basic = 1
	}
}
