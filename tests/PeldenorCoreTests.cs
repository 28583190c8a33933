using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Peldenor.Core.ComponentModel;
using Peldenor.Core.Diagnostics;
using Xunit;

namespace CTM.Tests
{
    public class PeldenorCoreTests
    {
        private class Sample : BindingObjectBase<Sample>
        {
            public int Count { get; set; }

            public void Touch()
            {
                OnPropertyChanged(o => o.Count);
            }

            public bool Handle(Exception error)
            {
                return HandleException(error);
            }
        }

        [Fact]
        public void Tracer_WritesTimeStampedLinesAtOrAboveTheSwitchLevel()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string file = Path.Combine(root, "Logs", "CTM.log");
            try
            {
                Tracer.Open(file, false, new TraceSwitch("Test", "Test", "Info"));
                Tracer.WriteInfo("info {0}", 1);
                Tracer.WriteError("error {0}", 2);
                Tracer.MethodStart("verbose");
                Tracer.Close();

                string[] lines = File.ReadAllLines(file);
                Assert.Equal(2, lines.Length);
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} Info +info 1$", lines[0]);
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} Error +error 2$", lines[1]);
                Assert.False(Tracer.IsOpen);
            }
            finally
            {
                Tracer.Close();
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
            }
        }

        [Fact]
        public void BindingObjectBase_RaisesPropertyChangedWithTheExpressionsName()
        {
            var sample = new Sample();
            var names = new List<string>();
            sample.PropertyChanged += (s, e) => names.Add(e.PropertyName);

            sample.Touch();

            Assert.Equal(new[] { "Count" }, names);
        }

        [Fact]
        public void HandleException_TellsWhetherAHandlerHandledTheError()
        {
            var sample = new Sample();
            var error = new InvalidOperationException();
            Assert.False(sample.Handle(error));

            Exception seen = null;
            sample.UnhandledErrorOccurred += (s, e) => { seen = e.Error; e.Handled = true; };

            Assert.True(sample.Handle(error));
            Assert.Same(error, seen);
        }
    }
}
