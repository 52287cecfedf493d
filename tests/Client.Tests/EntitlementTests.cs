using System;
using Application;
using Licencing;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// The licence gate MainWindow asks before each job: a subscription lapsed less than a week
    /// ago only warns (SubscriptionExpiredWindow(true)); after that it stops the job.
    /// </summary>
    [Collection("Server")]
    public class EntitlementTests
    {
        [Fact]
        public void LapsedSubscriptionWarnsForAWeekThenStops()
        {
            Claim claim = Context.Instance.LicenceClaim;
            try
            {
                Context.Instance.LicenceClaim = new Claim { IsActivated = true, LicenceExpireDate = DateTime.Today.AddDays(-3) };
                Assert.Equal(FunctionalEntitlement.Status.SubscriptionExpired, FunctionalEntitlement.Instance.HasFunctionalEntitlement(FunctionalEntitlement.Area.AddFiles));

                Context.Instance.LicenceClaim.LicenceExpireDate = DateTime.Today.AddDays(-8);
                Assert.Equal(FunctionalEntitlement.Status.SubscriptionExpiredStop, FunctionalEntitlement.Instance.HasFunctionalEntitlement(FunctionalEntitlement.Area.AddFiles));
            }
            finally
            {
                Context.Instance.LicenceClaim = claim;
            }
        }
    }
}
