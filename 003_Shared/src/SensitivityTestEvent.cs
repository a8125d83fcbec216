/*
 * Event arguments carrying a nested list of TestPixel values, or a single TestPixel.
 */
using System;
using System.Collections.Generic;

namespace Shared
{
    public class SensitivityTestEventArg : EventArgs
    {
        public List<List<TestPixel>> Matrix { get; set; }
    }

    public class SensitivityViewEventArg : EventArgs
    {
        public TestPixel Pixel { get; set; }
    }
}
