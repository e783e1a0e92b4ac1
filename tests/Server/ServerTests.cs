using System;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using Xunit;

namespace Tests.Server
{
    [Collection("ServerConf")]
    public class ServerTests
    {
        [Fact]
        public void CreateAndListRepository()
        {
            using (TestServer server = new TestServer())
            {
                IRepositoryHandler reps = server.Get<IRepositoryHandler>("RepositoryHandler");

                RepositoryInfo rep = reps.CreateRepository("first");

                Assert.Contains(reps.GetRepositoryList(), r => r.Name == "first" && r.Id.Equals(rep.Id));
            }
        }
    }
}
