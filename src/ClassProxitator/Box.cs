using System;

namespace ClassProxitator
{
	[Serializable]
	class Box
	{
		public object Data ;

		public Box(object d)
		{
			Data = d;
		}
	}
}
