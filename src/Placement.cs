/*
 * Holds the result of a placement attempt: a placed flag, head and tail indexes defaulting to
 * INVALID (-1), and optional consumptions, printed as placed:head～tail.
 */
using System.Collections.Generic;

namespace ZalriTra.Caldavio
{
  internal class Placement
  {
        internal const int INVALID = -1;
        internal bool Placed;
        internal int Head;
        internal int Tail;
        internal IEnumerable<Consumption> Consumptions;
        internal Placement(bool placed, int head = INVALID, int tail = INVALID, IEnumerable<Consumption> consumptions = null)
    {
      Placed = placed;
      Head = head;
      Tail = tail;
            Consumptions = consumptions;
    }
        public override string ToString() => Placed.ToString() + ":" + Head.ToString() + "～" + Tail.ToString();
  }
}
