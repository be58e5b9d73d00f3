/*
 * Records a quantity taken from a resource at one workability slot and puts it back on request.
 * Calendar resources are left untouched. Consumable ones get the quantity back at that slot and at
 * every later one. A linked total load resource can be credited the same way.
 */
using System;

namespace ZalriTra.Caldavio
{
    class Consumption
    {
        internal Consumption(Resource resource, int index, int breakOffset, decimal quantity)
        {
            Resource = resource;
            Index = index;
            BreakOffset = breakOffset;
            Quantity = quantity;
        }

        internal Resource Resource { get; private set; }
        internal int Index { get; private set; }
        internal int BreakOffset { get; private set; }
        internal decimal Quantity { get; private set; }
        /// <summary>
        /// Returns the consumed quantity to the workability of the resource.
        /// </summary>
        /// <param name="totalLoadResourceReturn">Whether the quantity is also returned to the total load resource.</param>
        internal void ReturnResource(bool totalLoadResourceReturn)
        {
            if (Resource.ResType == ResourceType.Calendar)
                return;

            Resource.Workability.Qty[Index] += this.Quantity;

            if (Resource.ResType == ResourceType.Consumable)
            {
                // Example: with Index 2, Length 5 and Quantity 3, slot 2 has already been credited
                // above and this loop adds 3 to slots 3 and 4.
                for (int i = Index + 1; i < Resource.Workability.Length; i++)
                    Resource.Workability.Qty[i] += Quantity;
            }

            if (totalLoadResourceReturn && Resource.TotalLoadResource != null)
                new Consumption(Resource.TotalLoadResource, Index, BreakOffset, Quantity).ReturnResource(false);
        }

        public override string ToString()
        {
            return this.Resource.ToString() + "(" + this.Quantity.ToString() + ")";
        }
    }
}
