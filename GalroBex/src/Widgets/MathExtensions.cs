/*
 * Steps a double toward a target by at most maxDelta, returning the target exactly once within
 * reach.
 */
using System;

namespace GalroBex.Widgets
{
    public static class MathExtensions
    {
        public static double MoveTowards(this double current, double target, double maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta)
                return target;
            return current + Math.Sign(target - current) * maxDelta;
        }
    }
}
