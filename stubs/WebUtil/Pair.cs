// Stands in for the Pair type of the shared web library (not shipped), used by the image cache
// manager of part 002: two values. The parts' own Tuple (part 001, internal) is out of 002's reach.
namespace Web.Util
{
    public class Pair<T1, T2>
    {
        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; set; }

        public T2 Second { get; set; }
    }
}
