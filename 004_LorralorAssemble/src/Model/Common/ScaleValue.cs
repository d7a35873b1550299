/*
 * Serializable pair of double coordinates held in public mutable fields.
 */
using System;

namespace Lorralor.Assemble.Model.Common
{
	[Serializable()]
	public class ScaleValue
	{
		public double X;
		public double Y;

		public ScaleValue(double x, double y)
		{
			X = x;
			Y = y;
		}
	}
}
