/*
 * Refuses repeated construction: the constructor throws whenever Instance is already non-null.
 */
using System;

namespace MiteVia
{
	public class NaviCore : Singleton<NaviCore>
	{
		public NaviCore()
		{
			if (Instance != null)
			{
				throw new Exception("You have tried to create a new singleton class where you should have instanced it. Replace your \"new class()\" with \"class.Instance\"");
			}
		}
	}
}
