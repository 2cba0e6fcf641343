/*
 * Declares an empty public class whose constructor does nothing at all.
 */
namespace GarvoTec
{
	public class Class1
	{
		public Class1()
		{

		}
	}
}
