/*
 * Represents a cycle-count line built from several counted items, each with its own quantity, lot,
 * expiration and unit of measure. The line's quantity is the sum of the items' quantities
 * converted by each item's unit, and serializing the line writes one record per item.
 */
using Java.Lang;
using System;
using System.Collections.Generic;

namespace DrameTia
{
    public class CCGroupedTemplateLine : CCTemplateLine
    {
        public List<CycleCountItem> Details { get; set; }

        /// <summary>
        /// Example: items of Qty 2 with Conversion 12 and Qty 3 without a unit give 2*12 + 3 = 27;
        /// empty Details gives 0.
        /// </summary>
        override public float Qty
        {
            get
            {
                var res = 0f;
                foreach (var item in Details)
                {
                    if (item.UoM != null)
                        res += item.Qty * item.UoM.Conversion;
                    else
                        res += item.Qty;
                }

                return res;
            }
        }

        public CCGroupedTemplateLine()
            : base()
        {
            Details = new List<CycleCountItem>();
        }

        public override void Serialize(System.IO.StreamWriter writer)
        {
            foreach (var item in Details)
                item.Serialize(writer);
        }
    }

    public class CycleCountItem : Java.Lang.Object
    {
        public Product Product { get; set; }
        public float Qty { get; set; }
        public string Lot { get; set; }
        public DateTime Expiration { get; set; }
        public UnitOfMeasure UoM { get; set; }

        public CycleCountItem()
            : base()
        {
            Lot = "";
        }

        public void Serialize(System.IO.StreamWriter writer)
        {
            // Fields are separated by character code 20, the expiration is written as ticks, and a
            // missing unit is written as 0; Product must be set.
            writer.WriteLine(string.Format("{1}{0}{2}{0}{3}{0}{4}{0}{5}", (char)20, Product.ProductId, Qty, Lot, Expiration.Ticks, UoM != null ? UoM.Id : 0));
        }
    }
}
