/*
 * Counts page calls, successes and summed response times in one process-wide table of running
 * totals, keyed by counter name. Each instance owns a stopwatch that starts when the object is
 * made. A page creates one object at its start, reads ElapsedTicks when it finishes, and passes
 * that value to its ResponseTime method. The table is static, so every instance and thread adds to
 * the same totals. The dictionary is private and no member here reads or resets it, so the totals
 * only grow for the life of the process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace LandaLin.Core
{
    /// <summary>
    /// Performance monitoring: counts the calls of each page in memory.
    /// </summary>
    public class MonitoringClass
    {
        /// <summary>
        /// Maps a counter name to its running total; a name seen for the first time is created with
        /// the first amount added, so no counter has to be registered in advance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> counters = new ConcurrentDictionary<string, long>();

        /// <summary>
        /// Adds the amount to the named counter. For example, the first Add("ProjectUpload") stores
        /// 1 and the second gives 1 + 1 = 2. The ResponseTime methods pass ticks as the amount, so
        /// their counters hold a sum of durations, not a count.
        /// </summary>
        private void Add(string counter, long amount = 1)
        {
            // Under contention ConcurrentDictionary may run the update delegate more than once for
            // one call, but it only computes value + amount from its arguments, so a repeat
            // changes nothing. The sum is plain unchecked long arithmetic.
            counters.AddOrUpdate(counter, amount, (key, value) => value + amount);
        }

        /// <summary>
        /// One stopwatch per instance, started by the field initializer when the constructor runs,
        /// so each page's timing starts at its own object's creation and not at a shared moment.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// The ticks since this object was made (the page's start).
        /// </summary>
        public long ElapsedTicks()
        {
            // The stopwatch never stops, so each call returns a larger value measured from
            // construction. These are Stopwatch ticks, whose length is 1 / Stopwatch.Frequency
            // seconds, not the 100 ns ticks of TimeSpan. With a frequency of 10,000,000, a reading
            // of 25,000,000 is 2.5 seconds.
            return clock.ElapsedTicks;
        }

        /// <summary>
        /// The error page has only a call counter, with no success or timing counterpart.
        /// </summary>
        public void ErrorPageCall() { Add("ErrorPage"); }

        /// <summary>
        /// Most pages have three methods writing to "{Page}", "{Page}Success" and "{Page}Ticks".
        /// Comparing Success with the plain count gives the share of calls that succeeded.
        /// </summary>
        public void AccountProfileCall() { Add("AccountProfile"); }
        public void AccountProfileSuccessCall() { Add("AccountProfileSuccess"); }
        /// <summary>
        /// Adds whatever tick count the caller passes: zero leaves the total unchanged and a
        /// negative value lowers it. Dividing the Ticks total by the number of timed calls gives
        /// the mean duration only when each timed call reports once.
        /// </summary>
        public void AccountProfileResponseTime(long ticks) { Add("AccountProfileTicks", ticks); }

        public void ProjectUploadCall() { Add("ProjectUpload"); }
        public void ProjectUploadSuccessCall() { Add("ProjectUploadSuccess"); }
        public void ProjectUploadResponseTime(long ticks) { Add("ProjectUploadTicks", ticks); }

        public void ProjectCheckCall() { Add("ProjectCheck"); }
        public void ProjectCheckSuccessCall() { Add("ProjectCheckSuccess"); }
        public void ProjectCheckResponseTime(long ticks) { Add("ProjectCheckTicks", ticks); }

        public void ProjectRecoverCall() { Add("ProjectRecover"); }
        public void ProjectRecoverSuccessCall() { Add("ProjectRecoverSuccess"); }
        public void ProjectRecoverResponseTime(long ticks) { Add("ProjectRecoverTicks", ticks); }

        public void ProjectGetPublishedUserProjectCall() { Add("ProjectGetPublishedUserProject"); }
        public void ProjectGetPublishedUserProjectSuccessCall() { Add("ProjectGetPublishedUserProjectSuccess"); }
        public void ProjectGetPublishedUserProjectResponseTime(long ticks) { Add("ProjectGetPublishedUserProjectTicks", ticks); }

        public void ProjectUnPublishCall() { Add("ProjectUnPublish"); }
        public void ProjectUnPublishSuccessCall() { Add("ProjectUnPublishSuccess"); }
        public void ProjectUnPublishResponseTime(long ticks) { Add("ProjectUnPublishTicks", ticks); }

        public void ProjectShareCall() { Add("ProjectShare"); }
        public void ProjectShareSuccessCall() { Add("ProjectShareSuccess"); }
        public void ProjectShareResponseTime(long ticks) { Add("ProjectShareTicks", ticks); }

        public void ProjectPublishCall() { Add("ProjectPublish"); }
        public void ProjectPublishSuccessCall() { Add("ProjectPublishSuccess"); }
        public void ProjectPublishResponseTime(long ticks) { Add("ProjectPublishTicks", ticks); }

        public void ProjectPublishListCall() { Add("ProjectPublishList"); }
        public void ProjectPublishListSuccessCall() { Add("ProjectPublishListSuccess"); }
        public void ProjectPublishListResponseTime(long ticks) { Add("ProjectPublishListTicks", ticks); }

        /// <summary>
        /// The image upload counters are distinct from ImageUploadCheck below, even though one name
        /// begins with the other; each string is its own key.
        /// </summary>
        public void ImageUploadCall() { Add("ImageUpload"); }
        public void ImageUploadSuccessCall() { Add("ImageUploadSuccess"); }
        public void ImageUploadResponseTime(long ticks) { Add("ImageUploadTicks", ticks); }

        public void ImageUploadCheckCall() { Add("ImageUploadCheck"); }
        public void ImageUploadCheckSuccessCall() { Add("ImageUploadCheckSuccess"); }
        public void ImageUploadCheckResponseTime(long ticks) { Add("ImageUploadCheckTicks", ticks); }

        public void ProjectThumbnailUploadCall() { Add("ProjectThumbnailUpload"); }
        public void ProjectThumbnailUploadSuccessCall() { Add("ProjectThumbnailUploadSuccess"); }
        public void ProjectThumbnailUploadResponseTime(long ticks) { Add("ProjectThumbnailUploadTicks", ticks); }

        /// <summary>
        /// Like ErrorPageCall, the project view records calls only.
        /// </summary>
        public void ProjectViewCall() { Add("ProjectView"); }

        public void ProjectShareHistoryCall() { Add("ProjectShareHistory"); }
        public void ProjectShareHistorySuccessCall() { Add("ProjectShareHistorySuccess"); }
        public void ProjectShareHistoryResponseTime(long ticks) { Add("ProjectShareHistoryTicks", ticks); }

        public void ProjectShareListCall() { Add("ProjectShareList"); }
        public void ProjectShareListSuccessCall() { Add("ProjectShareListSuccess"); }
        public void ProjectShareListResponseTime(long ticks) { Add("ProjectShareListTicks", ticks); }

        public void ProjectCollaborationRequestCall() { Add("ProjectCollaborationRequest"); }
        public void ProjectCollaborationRequestSuccessCall() { Add("ProjectCollaborationRequestSuccess"); }
        public void ProjectCollaborationRequestResponseTime(long ticks) { Add("ProjectCollaborationRequestTicks", ticks); }

        public void ProjectCollaborationAcceptRequestCall() { Add("ProjectCollaborationAcceptRequest"); }
        public void ProjectCollaborationAcceptRequestSuccessCall() { Add("ProjectCollaborationAcceptRequestSuccess"); }
        public void ProjectCollaborationAcceptRequestResponseTime(long ticks) { Add("ProjectCollaborationAcceptRequestTicks", ticks); }

        public void ProjectCollaborationTeamListCall() { Add("ProjectCollaborationTeamList"); }
        public void ProjectCollaborationTeamListSuccessCall() { Add("ProjectCollaborationTeamListSuccess"); }
        public void ProjectCollaborationTeamListResponseTime(long ticks) { Add("ProjectCollaborationTeamListTicks", ticks); }

        public void ProjectCollaborationTeamEditCall() { Add("ProjectCollaborationTeamEdit"); }
        public void ProjectCollaborationTeamEditSuccessCall() { Add("ProjectCollaborationTeamEditSuccess"); }
        public void ProjectCollaborationTeamEditResponseTime(long ticks) { Add("ProjectCollaborationTeamEditTicks", ticks); }

        public void ProjectCollaborationTeamDeleteCall() { Add("ProjectCollaborationTeamDelete"); }
        public void ProjectCollaborationTeamDeleteSuccessCall() { Add("ProjectCollaborationTeamDeleteSuccess"); }
        public void ProjectCollaborationTeamDeleteResponseTime(long ticks) { Add("ProjectCollaborationTeamDeleteTicks", ticks); }

        public void ProjectSectionCheckoutCall() { Add("ProjectSectionCheckout"); }
        public void ProjectSectionCheckoutSuccessCall() { Add("ProjectSectionCheckoutSuccess"); }
        public void ProjectSectionCheckoutResponseTime(long ticks) { Add("ProjectSectionCheckoutTicks", ticks); }

        public void ProjectSectionCheckinCall() { Add("ProjectSectionCheckin"); }
        public void ProjectSectionCheckinSuccessCall() { Add("ProjectSectionCheckinSuccess"); }
        public void ProjectSectionCheckinResponseTime(long ticks) { Add("ProjectSectionCheckinTicks", ticks); }

        public void ProjectSectionCheckoutListCall() { Add("ProjectSectionCheckoutList"); }
        public void ProjectSectionCheckoutListSuccessCall() { Add("ProjectSectionCheckoutListSuccess"); }
        public void ProjectSectionCheckoutListResponseTime(long ticks) { Add("ProjectSectionCheckoutListTicks", ticks); }

        /// <summary>
        /// The shopping cart and its remove-item action are counted separately, so a removal adds
        /// nothing to the AccountShoppingCart totals.
        /// </summary>
        public void AccountShoppingCartCall() { Add("AccountShoppingCart"); }
        public void AccountShoppingCartSuccessCall() { Add("AccountShoppingCartSuccess"); }
        public void AccountShoppingCartResponseTime(long ticks) { Add("AccountShoppingCartTicks", ticks); }

        public void AccountShoppingCartRemoveItemCall() { Add("AccountShoppingCartRemoveItem"); }
        public void AccountShoppingCartRemoveItemSuccessCall() { Add("AccountShoppingCartRemoveItemSuccess"); }
        public void AccountShoppingCartRemoveItemResponseTime(long ticks) { Add("AccountShoppingCartRemoveItemTicks", ticks); }

        public void ProjectGetUserProjectStorePricingCall() { Add("ProjectGetUserProjectStorePricing"); }
        public void ProjectGetUserProjectStorePricingSuccessCall() { Add("ProjectGetUserProjectStorePricingSuccess"); }
        public void ProjectGetUserProjectStorePricingResponseTime(long ticks) { Add("ProjectGetUserProjectStorePricingTicks", ticks); }

        public void AddressPageCall() { Add("AddressPage"); }
        public void AddressPageSuccessCall() { Add("AddressPageSuccess"); }
        public void AddressPageResponseTime(long ticks) { Add("AddressPageTicks", ticks); }

        public void AccountPaymentOptionCall() { Add("AccountPaymentOption"); }
        public void AccountPaymentOptionSuccessCall() { Add("AccountPaymentOptionSuccess"); }
        public void AccountPaymentOptionResponseTime(long ticks) { Add("AccountPaymentOptionTicks", ticks); }

        public void GiftCardPageCall() { Add("GiftCardPage"); }
        public void GiftCardPageSuccessCall() { Add("GiftCardPageSuccess"); }
        public void GiftCardPageResponseTime(long ticks) { Add("GiftCardPageTicks", ticks); }

        public void OrderPageCall() { Add("OrderPage"); }
        public void OrderPageSuccessCall() { Add("OrderPageSuccess"); }
        public void OrderPageResponseTime(long ticks) { Add("OrderPageTicks", ticks); }

        /// <summary>
        /// Any string passed to Add becomes or joins a counter. A new page must use names that no
        /// other method uses, or both methods will add into one total.
        /// </summary>
        public void OrderPrintsPageCall() { Add("OrderPrintsPage"); }
        public void OrderPrintsPageSuccessCall() { Add("OrderPrintsPageSuccess"); }
        public void OrderPrintsPageResponseTime(long ticks) { Add("OrderPrintsPageTicks", ticks); }
    }
}
