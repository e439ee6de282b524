// Stands in for FastReport (the report engine), which is not served here. Compile-only: the members
// App.SetWatermarks calls, a report's pages with their watermark settings.
using System.Collections.Generic;
using System.Drawing;

namespace FastReport
{
    public class Report
    {
        public List<ReportPage> Pages { get; } = new List<ReportPage>();
    }

    public class ReportPage
    {
        public Watermark Watermark { get; } = new Watermark();
    }

    public class Watermark
    {
        public bool Enabled { get; set; }
        public string Text { get; set; }
        public bool ShowTextOnTop { get; set; }
        public Font Font { get; set; } = new Font("Arial", 60);
        public FillBase TextFill { get; set; }
    }

    public abstract class FillBase
    {
    }

    public class SolidFill : FillBase
    {
        public SolidFill(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }
}
