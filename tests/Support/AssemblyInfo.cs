using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

// The mediator, the logger and the simulated devices are process-wide, as in the program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tests.Support.ShellLastOrderer", "Tests")]

namespace Tests.Support
{
    /// <summary>
    /// Runs the tests of the parts and libraries before those of the program (Tests.Shell*): once
    /// built, the program's domain graph (ProgramModel) opens every simulated device that is plugged
    /// in, as the program would, and would take part in the parts' own tests.
    /// </summary>
    public class ShellLastOrderer : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName.StartsWith("Test collection for Tests.Shell") ? 1 : 0).ThenBy(c => c.DisplayName);
        }
    }
}
