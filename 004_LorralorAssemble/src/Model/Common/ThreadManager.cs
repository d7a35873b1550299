/*
 * Enter, exit and wait entry points; every body is empty, so each call returns at once.
 */
namespace Lorralor.Assemble.Model.Common
{
	public static class ThreadManager
	{
		public static void EnterPhysIO()
		{
		}

		public static void ExitPhysIO()
		{
		}

		public static void EnterRS485()
		{
		}

		public static void ExitRS485()
		{
		}

		public static void Wait4Single()
		{
		}
	}
}
