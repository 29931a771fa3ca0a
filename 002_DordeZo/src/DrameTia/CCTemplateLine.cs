/*
 * Base type for cycle-count template lines: subclasses compute the quantity and write their own
 * records to a stream.
 */
using Android.Views.Animations;
using Java.Lang;
using System;

namespace DrameTia
{
    public abstract class CCTemplateLine : Java.Lang.Object
    {
        public Product Product { get; set; }
        public bool CurrentFocus { get; set; }
        public UnitOfMeasure UoM { get; set; }

        public abstract float Qty { get; }
        public abstract void Serialize(System.IO.StreamWriter writer);
    }
}
