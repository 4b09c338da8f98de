using System;
using System.IO;
using Xunit;

// The tests point the user's folders at temp folders through process-wide variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeldaTec.Tests
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME) and UserProfile (HOME) at a fresh temp folder for each test.
    /// </summary>
    public abstract class TempProfile : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "almahub-tests-" + Guid.NewGuid().ToString("N"));
        protected string Home => Path.Combine(Root, "home");

        protected TempProfile()
        {
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("HOME", Home);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
