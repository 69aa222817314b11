/*
 * Holds a SourcePolicy, SourceLog and ApplEntity as public fields; the empty constructor leaves
 * them at their defaults.
 */
using SelroRel;

namespace SelroRel
{
	public class UnregisteredApp
	{
		public SourcePolicy PolicySource;
		public SourceLog LogSource;
		public ApplEntity Application;
		public UnregisteredApp()
		{
		}
	}
}
