/*
 * Carries one status report: the action code, the result text and the check's row index.
 */
using System;
// ReSharper disable PropertyCanBeMadeInitOnly.Global

namespace LormeRo
{
    public class TestStatusEventArgs : EventArgs
    {
        public string Status { get; set; }
        public int Action { get; set; }
        public int Index { get; set; }
    }
}
