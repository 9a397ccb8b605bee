/*
 * A float value for an editable cell whose setter clamps each assignment into optional inclusive
 * bounds and raises change notification only when the stored value actually changes.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FPCMConsole.Models;

namespace FPCMConsole.ViewModels
{
    /// <summary>Value + optional min/max for an editable cell.</summary>
    public class FloatCell : ObservableObject
    {
        public int Index { get; init; }
        public float? MinValue { get; init; }
        public float? MaxValue { get; init; }

        private float _value;
        public float Value
        {
            get => _value;
            set
            {
                // Min is applied before max, so with bounds 0 and 10, setting 15 gives 10 and -3
                // gives 0. If min exceeds max, max wins. Bounds take effect only once set, so a
                // Value assigned earlier in an object initializer stays unclamped.
                float v = value;
                if (MinValue.HasValue) v = Math.Max(MinValue.Value, v);
                if (MaxValue.HasValue) v = Math.Min(MaxValue.Value, v);
                SetProperty(ref _value, v);
            }
        }
    }
}
