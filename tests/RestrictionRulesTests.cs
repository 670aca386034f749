/*
 * Checks how DatatypeCollectionRestrictions derives throttled and blocked datatypes from this
 * machine's SMI action, using a stub platform and a proxy data manager. The stub offers SMBIOS on
 * request and reports SMBIOS plus optionally WMI or CIM as retrieval interfaces.
 */
using System.Reflection;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Instrumentation.CollectionManager;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace CollectionManager.Tests;

public class RestrictionRulesTests
{
    private sealed class Platform(bool smBios, SupportedDataRetrievalInterface[] interfaces) : ICommonPlatformServices, ISmBios
    {
        /// <summary>
        /// Returns itself as the SMBIOS reader only when smBios is true, otherwise null.
        /// </summary>
        public ISmBios? SmBiosInstance => smBios ? this : null;
        public IEnumerable<SupportedDataRetrievalInterface> GetSupportedInterfaces() => interfaces;
        public string GetSystemProductName() => "Test Product";
        public string GetBiosVersion() => "1.0.0";
    }

    /// <summary>A Data Manager whose SMI action lookup answers the given action, or fails when there is none.</summary>
    public class SmiTable : DispatchProxy
    {
        public SmiAction? Action;

        /// <summary>
        /// Any other method, or the lookup while Action is null, throws, so the null-action case
        /// exercises a failing lookup.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => targetMethod!.Name == nameof(IDataManager.GetSmiActionAsync) && Action is { } action
                ? Task.FromResult(action)
                : throw new InvalidOperationException("lookup failed");
    }

    /// <summary>
    /// No SMBIOS, action None, WMI or CIM also present, or a failing lookup all give no
    /// restrictions; Throttle alone throttles 3 datatypes and Block alone blocks 13.
    /// </summary>
    [Theory]
    [InlineData(false, SmiAction.Block, null, 0, 0)]
    [InlineData(true, SmiAction.None, null, 0, 0)]
    [InlineData(true, SmiAction.Throttle, null, 3, 0)]
    [InlineData(true, SmiAction.Block, null, 0, 13)]
    [InlineData(true, SmiAction.Throttle, SupportedDataRetrievalInterface.WMI, 0, 0)]
    [InlineData(true, SmiAction.Block, SupportedDataRetrievalInterface.CIM, 0, 0)]
    [InlineData(true, null, null, 0, 0)]
    public async Task RestrictionsFollowTheSmiActionOfThisMachine(bool smBios, SmiAction? action, SupportedDataRetrievalInterface? wmiOrCim, int throttled, int blocked)
    {
        var dataManager = DispatchProxy.Create<IDataManager, SmiTable>();
        ((SmiTable)(object)dataManager).Action = action;
        var platform = new Platform(smBios, wmiOrCim is { } i ? [SupportedDataRetrievalInterface.SmBios, i] : [SupportedDataRetrievalInterface.SmBios]);

        var restrictions = await DatatypeCollectionRestrictions.CreateAsync(platform, dataManager, new DtpLog("test", DtpLogLevel.Error, TextWriter.Null), CancellationToken.None);

        Assert.Equal(throttled, restrictions.ThrottledDatatypes.Count);
        Assert.Equal(blocked, restrictions.BlockedDatatypes.Count);
        Assert.All(restrictions.GetRestrictedDatatypes(), id => Assert.True(restrictions.IsRestricted(id)));
    }
}
