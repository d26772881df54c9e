// Stand-in for LiveChartsCore.SkiaSharpView.WPF (package not served), a renderer: a plain control
// that keeps the series, axes, tooltip and legend values set on it and draws nothing.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    public class CartesianChart : Control
    {
        public IEnumerable<ISeries> Series { get; set; }
        public IEnumerable<ICartesianAxis> XAxes { get; set; }
        public IEnumerable<ICartesianAxis> YAxes { get; set; }
        public TooltipPosition TooltipPosition { get; set; }
        public Paint TooltipTextPaint { get; set; }
        public Paint TooltipBackgroundPaint { get; set; }
        public double TooltipTextSize { get; set; }
        public Paint LegendTextPaint { get; set; }
        public TimeSpan AnimationsSpeed { get; set; }
    }
}
