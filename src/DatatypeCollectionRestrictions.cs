/*
 * Decides once, at creation, which device datatypes must not be collected on this machine. The
 * decision uses the product name and BIOS version from SMBIOS, which the data manager turns into
 * an SmiAction. None gives no restrictions. Throttle restricts three datatypes: battery dynamic
 * data, fan data and thermal info. Block restricts thirteen, a superset of those three. The
 * restriction is dropped entirely when the platform reports WMI or CIM support. After construction
 * the lists never change, and at most one of them is non-empty, so a datatype is never both
 * throttled and blocked.
 */
using Torritix.TechHub.Common;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Torritix.TechHub.Instrumentation.CollectionManager
{
    /// <summary>
    /// Holds the list of datatypes that are blocked or throttled
    /// depending on the value of SmiAction returned by GetSmiActionAsync
    /// </summary>
    public sealed class DatatypeCollectionRestrictions
    {
        /// <summary>
        /// The datatypes which will be throttled (not collected) when SmiAction is SmiActionThrottle
        /// </summary>
        public ReadOnlyCollection<DatatypeId> ThrottledDatatypes { get; private set; }

        /// <summary>
        /// Whether or not there are any datatypes that are throttled
        /// </summary>
        public bool HasThrottledDatatype => ThrottledDatatypes.Any();

        /// <summary>
        /// The datatypes which will be blocked (not collected) when SmiAction is SmiActionBlock
        /// </summary>
        public ReadOnlyCollection<DatatypeId> BlockedDatatypes { get; private set; }

        /// <summary>
        /// Whether or not there are any datatypes that are blocked
        /// </summary>
        public bool HasBlockedDatatype => BlockedDatatypes.Any();

        /// <summary>
        /// Creates an instance of the DatatypeCollectionRestrictions class
        /// </summary>
        /// <param name="cps">The instance of Common Platform Services.</param>
        /// <param name="dataManager">The instance of the DataManager.</param>
        /// <param name="log">The instance of the log.</param>
        /// <param name="ct">The system account cancellation token for the session.</param>
        /// <returns>An instance of the DatatypeCollectionRestrictions class.</returns>
        public static async Task<DatatypeCollectionRestrictions> CreateAsync(ICommonPlatformServices cps, IDataManager dataManager, Sdk.Common.Utilities.Logging.IDtpLog log, CancellationToken ct)
        {
            // Any failure, including an OperationCanceledException from ct or a null dataManager,
            // lands in the catch below and yields an unrestricted instance, so cancellation is not
            // propagated to the caller.
            try
            {
                var smBiosInstance = cps?.SmBiosInstance;

                // A null cps also reaches this branch through the null-conditional above, so a
                // missing platform service or SMBIOS source means no restrictions.
                if (smBiosInstance == null)
                {
                    return new DatatypeCollectionRestrictions();
                }

                // The SMBIOS lookup runs only after confirming SMBIOS is available; the data
                // manager maps the product and BIOS version pair to an action.
                var action = await dataManager.GetSmiActionAsync(
                        productName: smBiosInstance.GetSystemProductName(),
                        biosVersion: smBiosInstance.GetBiosVersion(),
                        cancellationToken: ct);

                // SmiAction.None skips the interface check and list setup entirely; any other
                // value goes to the constructor, which may still end up applying nothing.
                return action != SmiAction.None ? new DatatypeCollectionRestrictions(cps, log, action) : new DatatypeCollectionRestrictions();
            }
            catch (Exception e)
            {
                // The exception is logged at error level as text and also passed to Debug for the
                // full detail.
                log.Error($"Creating an instance of {nameof(DatatypeCollectionRestrictions)}: {e}").Debug(e);

                return new DatatypeCollectionRestrictions();
            }
        }

        private DatatypeCollectionRestrictions()
        {
            // Both properties share a single empty read-only list, which cannot be modified, so
            // they start out safely empty. SetupRestrictions later replaces at most one of them.
            ThrottledDatatypes = BlockedDatatypes = new DatatypeId[]{ }.ToList().AsReadOnly();
        }

        /// <summary>
        /// Chaining to this() ensures both lists are non-null before any early return below.
        /// </summary>
        private DatatypeCollectionRestrictions(ICommonPlatformServices cps, Sdk.Common.Utilities.Logging.IDtpLog log, SmiAction action) : this()
        {
            if (cps == null)
            {
                return;
            }

            // No restrictions are applied if either of these interfaces is supported
            var interfaces = cps.GetSupportedInterfaces();
            // Platforms offering either WMI or CIM keep both lists empty, even when the action is
            // Throttle or Block.
            if (interfaces.Contains(SupportedDataRetrievalInterface.WMI) || interfaces.Contains(SupportedDataRetrievalInterface.CIM))
            {
                return;
            }

            SetupRestrictions(log, action);
        }

        private void SetupRestrictions(Sdk.Common.Utilities.Logging.IDtpLog log, SmiAction action)
        {
            // These three ids are created before the switch because both the Throttle and Block
            // lists contain them. Each datatype object is constructed only to read its DatatypeId.
            DatatypeId batteryDynamicDataId = new BatteryDynamicData().Metadata.DatatypeId;
            DatatypeId fanDataId = new FanData().Metadata.DatatypeId;
            DatatypeId thermalInfoId = new ThermalInfo().Metadata.DatatypeId;

            switch (action)
            {
                // CreateAsync never passes None here, so this case only leaves both lists empty.
                case SmiAction.None:
                    return;
                case SmiAction.Throttle:
                    // A throttle replaces only ThrottledDatatypes; BlockedDatatypes stays the
                    // shared empty list.
                    ThrottledDatatypes = new List<DatatypeId>
                    {
                        batteryDynamicDataId,
                        fanDataId,
                    thermalInfoId
                    }.AsReadOnly();

                    LogDatatypes(log, "Throttled", ThrottledDatatypes);
                    return;
                case SmiAction.Block:
                    // The other ten ids are needed only by the Block list, so they are created
                    // only in this branch.
                    DatatypeId batteryAnalyticsDataId = new BatteryAnalyticsData().Metadata.DatatypeId;
                    DatatypeId batteryStaticDataId = new BatteryStaticData().Metadata.DatatypeId;
                    DatatypeId biosLedBiosLogId = new BiosLedBiosLog().Metadata.DatatypeId;
                    DatatypeId cableInfoId = new CableInfo().Metadata.DatatypeId;
                    DatatypeId chargerDynamicInfoId = new ChargerDynamicInfo().Metadata.DatatypeId;
                    DatatypeId chargerStaticInfoId = new ChargerStaticInfo().Metadata.DatatypeId;
                    DatatypeId epsaLogId = new EpsaLog().Metadata.DatatypeId;
                    DatatypeId powerBiosLogId= new PowerBiosLog().Metadata.DatatypeId;
                    DatatypeId progressBiosLogId = new ProgressBiosLog().Metadata.DatatypeId;
                    DatatypeId thermalBiosLogId = new ThermalBiosLog().Metadata.DatatypeId;

                    // Thirteen entries: the three throttle ids plus ten battery, BIOS log, cable,
                    // charger and EPSA log types. ThrottledDatatypes stays empty.
                    BlockedDatatypes = new List<DatatypeId>
                    {
                        batteryAnalyticsDataId,
                        batteryDynamicDataId,
                        batteryStaticDataId,
                        biosLedBiosLogId,
                        cableInfoId,
                        chargerDynamicInfoId,
                        chargerStaticInfoId,
                        epsaLogId,
                        fanDataId,
                        powerBiosLogId,
                        progressBiosLogId,
                        thermalBiosLogId,
                        thermalInfoId,
                    }.AsReadOnly();

                    LogDatatypes(log, "Blocked", BlockedDatatypes);
                    return;
                // Any action value not handled above is logged and applies no restrictions.
                default:
                    log.Info($"Unexpected SmiAction: {action}");
                    return;
            }

            static void LogDatatypes(Sdk.Common.Utilities.Logging.IDtpLog log, string prefix, IEnumerable<DatatypeId> ids)
            {
                // The plural is chosen only for more than one id. For example, three throttled ids
                // produce "Throttled datatypes:" followed by three bracketed entries, while a
                // single id gives "datatype:".
                string blockedOrThrottled = prefix + " datatype" + (ids.Count() > 1 ? "s" : string.Empty) + ":";
                foreach (var id in ids)
                {
                    // Each entry is a bracketed name-and-id string, appended in list order.
                    blockedOrThrottled += " [" + Common.Utilities.Helpers.DatatypeNameResolver.GetNameAndId(id) + "]";
                }
                log.Verbose(blockedOrThrottled);
            }
        }

        /// <summary>
        /// Determine if a specific datatype is throttled
        /// </summary>
        /// <param name="datatypeId">The datatype identifier</param>
        /// <returns>True if the datatype is throttled</returns>
        public bool IsThrottled(DatatypeId datatypeId)
        {
            // Linear search over at most thirteen ids, using DatatypeId equality.
            return ThrottledDatatypes.Contains(datatypeId);
        }

        /// <summary>
        /// Determine if a specific datatype is blocked
        /// </summary>
        /// <param name="datatypeId">The datatype identifier</param>
        /// <returns>True if the datatype is blocked</returns>
        public bool IsBlocked(DatatypeId datatypeId)
        {
            return BlockedDatatypes.Contains(datatypeId);
        }

        /// <summary>
        /// Whether a specified datatype is restricted (either blocked or throttled)
        /// </summary>
        /// <param name="datatypeId">The datatype identifier</param>
        /// <returns>True if the datatype is restricted</returns>
        public bool IsRestricted(DatatypeId datatypeId)
        {
            // Because the lists are never both non-empty, at most one of these checks can be true
            // for a given id.
            return IsThrottled(datatypeId) || IsBlocked(datatypeId);
        }

        /// <summary>
        /// Retrieve blocked or throttled datatypes
        /// </summary>
        /// <returns>An IEnumerable of datatype identifiers</returns>
        public IEnumerable<DatatypeId> GetRestrictedDatatypes()
        {
            // Lists throttled ids first, then blocked ids. Because only one list is ever filled,
            // the result has no duplicates from overlap between them.
            return ThrottledDatatypes.Concat(BlockedDatatypes);
        }
    }
}
