using System.Collections.Generic;

namespace JalbeLio.LocalRuntime
{
    public sealed record VendorUiSnapshot(
        long? PlayerAddress,
        bool IsComplete,
        bool IsStable,
        long? UiRootAddress,
        long? VendorAddress,
        bool? IsVendorOpen,
        long? AlternatePanelAddress,
        bool? IsAlternatePanelVisible,
        VendorUiProjection Projection,
        VendorUiTarget Confirmation,
        long? LegacyNpcPanelAddress,
        bool? LegacyNpcPanelVisible,
        long? LegacyAlternateNpcAddress,
        bool? LegacyAlternateNpcVisible,
        bool NpcEntriesComplete,
        VendorUiTarget NpcSellEntry,
        IReadOnlyList<string> Notes)
    {
        public bool NpcTextCoverageComplete { get; init; }

        public string GeometryBasis =>
            "POE1 TW live-observed logical positions multiplied by global UI scale";

        /// <summary>
        /// The enabled state of the confirmation button is not read and is
        /// always reported as unknown.
        /// </summary>
        public bool? ConfirmationEnabled => null;

        /// <summary>
        /// Null means the items were not read. A non-null empty list can still satisfy
        /// IsOfferVerified, but a null one never does.
        /// </summary>
        public IReadOnlyList<VendorOfferItem>? OfferedItems { get; init; }

        public IReadOnlyList<VendorOfferItem>? RewardItems { get; init; }

        /// <summary>
        /// IsOfferVerified needs both completeness flags true and both item lists non-null.
        /// </summary>
        public bool OfferItemsComplete { get; init; }
        public bool RewardItemsComplete { get; init; }

        /// <summary>
        /// Verified read state only. This flag does not enable or click the POE
        /// confirmation button.
        /// </summary>
        public bool IsOfferVerified =>
            IsStable && IsVendorOpen == true && OfferItemsComplete && RewardItemsComplete
            && OfferedItems is not null && RewardItems is not null;

        /// <summary>
        /// Always false, even when IsOfferVerified is true. A verified read never grants permission
        /// to confirm the trade.
        /// </summary>
        public bool CanConfirmTransaction => false;
    }
}
