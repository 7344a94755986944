/*
 * Holds four mutable integers, set in constructor order xs, ys, xe, ye, with no check on their
 * order or range.
 */
namespace DGUSUtility.Common
{
    public class DRect
    {
        public DRect(int xs, int ys, int xe, int ye)
        {
            Xs = xs;
            Ys = ys;
            Xe = xe;
            Ye = ye;
        }

        public int Xs { set; get; }
        public int Ys { set; get; }
        public int Xe { set; get; }
        public int Ye { set; get; }
    }
}
