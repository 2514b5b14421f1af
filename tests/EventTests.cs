using RisServices.Client;
using RisServices.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EventTests
{
    [Fact]
    public void FireMethodsReachEverySubscriberAndDoNothingWithoutOne()
    {
        RSNotifications.FireLookupTableChanged("Modalities");
        RSNotifications.FireOverrideStudyLocksNotification(new OverrideStudyLocks());

        var lookups = new List<string>();
        var details = new List<OverrideStudyLocks>();
        ChangedLookupTableHandler onLookup = lookups.Add;
        OverrideStudyLocksHandler onLocks = details.Add;
        RSNotifications.LookupTableChanged += onLookup;
        RSNotifications.LookupTableChanged += onLookup;
        RSNotifications.OverrideStudyLocksNotification += onLocks;
        RSNotifications.OverrideStudyLocksNotification += onLocks;
        try
        {
            var sent = new OverrideStudyLocks { StudyKeys = new long[] { 42 } };
            RSNotifications.FireLookupTableChanged("Modalities");
            RSNotifications.FireOverrideStudyLocksNotification(sent);
            Assert.Equal(new[] { "Modalities", "Modalities" }, lookups);
            Assert.Equal(new[] { sent, sent }, details);
        }
        finally
        {
            RSNotifications.LookupTableChanged -= onLookup;
            RSNotifications.LookupTableChanged -= onLookup;
            RSNotifications.OverrideStudyLocksNotification -= onLocks;
            RSNotifications.OverrideStudyLocksNotification -= onLocks;
        }
    }
}
