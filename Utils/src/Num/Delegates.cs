/*
 * Callback giving a function's value y and derivative dy at x.
 */
namespace Utils.Num
{
	public delegate void RtsafeFunc(double x, out double y, out double dy);
}
