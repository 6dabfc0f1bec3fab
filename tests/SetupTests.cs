using System.Collections.Generic;
using HP.Jarvis.Auth;
using HP.Jarvis.DataCollection;
using HP.Jarvis.DataCollection.DataCollectionService;
using HP.Jarvis.DevSettings;
using HP.Jarvis.Storage;
using Xunit;

namespace CDMTelemetry.Tests
{
    public class SetupTests : TelemetryTestBase
    {
        /// <summary>
        /// Turns on only the features it is given. Here that is "UseBranotroDevStack", so the stack
        /// choice can be tested.
        /// </summary>
        private class FeatureSettings : IDeveloperSettings
        {
            private readonly HashSet<string> _features;

            public FeatureSettings(params string[] features)
            {
                _features = new HashSet<string>(features);
            }

            public bool IsCustomFeatureEnabled(string featureName) => _features.Contains(featureName);
        }

        [Fact]
        public void Initialize_StartsThePublisherAndStoresTheAppInstanceId()
        {
            // The base constructor has already initialized the shared collector. TakeStored
            // removes the value, so it can be read once.
            Assert.True(Collector.Initialized());
            Assert.Equal(AppId, TakeStored(ReservedValueStoreKey.AppInstanceId));

            // Consent publishes exactly one event, and its metadata shows what Initialize set.
            Collector.SendConsentForTelemetry("Accept");

            var metadata = Metadata(Assert.Single(Published));
            Assert.Equal(AppId, metadata["appInstanceId"]);
            Assert.Equal("desktop", metadata["assetUnit"]);
            Assert.Equal("app", metadata["assetType"]);
        }

        [Fact]
        public void Initialize_WithAllZeroAppId_LogsAndStaysUninitialized()
        {
            var log = new RecordingLogger();
            // This is a fresh instance, so the refused Initialize leaves the shared collector as
            // it was.
            var dataCollection = new DataCollection();

            dataCollection.Initialize("00000000-0000-0000-0000-000000000000", "ingress-id", "valve-id", "desktop", "app", null, "Tests", log);

            Assert.False(dataCollection.Initialized());
            Assert.Contains(log.Errors, e => e.Contains("all zeros"));
        }

        [Theory]
        [InlineData(stackTypes.stage, Configuration.Stack.STAGE)]
        [InlineData(stackTypes.dev, Configuration.Stack.PERFDEV)]
        public void ServiceConfiguration_CarriesBothClientIdsAndTheStack(stackTypes server, Configuration.Stack stack)
        {
            // UseServer is process-wide. It is reset in finally so later tests see no server.
            CommonConventionsPerServer.Singleton.UseServer = server;
            try
            {
                // With the dev-stack feature on, stage maps to STAGE and dev maps to PERFDEV, for
                // both ingress and valve.
                new DataCollection().Initialize(AppId, "ingress-id", "valve-id", "desktop", "app", new FeatureSettings("UseBranotroDevStack"), "Tests");

                var configuration = DataCollectionService.Shared.ConfigurationProvider.DataCollectionServiceConfiguration;

                Assert.Equal("ingress-id", configuration.dataIngress.clientId);
                Assert.Equal("valve-id", configuration.valve.clientId);
                Assert.Equal(stack, configuration.dataIngress.stack);
                Assert.Equal(stack, configuration.valve.stack);
            }
            finally
            {
                CommonConventionsPerServer.Singleton.UseServer = null;
            }
        }

        [Fact]
        public void ServiceConfiguration_WithoutClientIds_IsNull()
        {
            // Initialize is never called, so there are no client ids and no configuration.
            Assert.Null(new DataCollection().DataCollectionServiceConfiguration);
        }

        [Fact]
        public void ValueStoreUpdates_StoreUnderTheirReservedKeys()
        {
            Collector.UpdateOnEntitlementChange("TrialPlus");
            Collector.UpdateUcdeCorrelationId("correlation-1");
            Collector.UpdateOnSelectedPrinterChange("P123", "uuid-1");

            // The entitlement is stored lowercased: "TrialPlus" becomes "trialplus".
            Assert.Equal("trialplus", TakeStored(ReservedValueStoreKey.UserProgramLevel));
            Assert.Equal("correlation-1", TakeStored(ReservedValueStoreKey.UcdeCorrelationId));
            Assert.Equal("uuid-1", TakeStored(ReservedValueStoreKey.SelectedPrinterUuid));
            Assert.Equal("P123", TakeStored(ReservedValueStoreKey.SelectedPrinterModelNumber));
        }

        [Fact]
        public void SelectedPrinterChange_WithoutProductNumber_RemovesBothKeys()
        {
            Collector.UpdateOnSelectedPrinterChange("P123", "uuid-1");

            // A null product number removes both the uuid and the model, even though a uuid is
            // given.
            Collector.UpdateOnSelectedPrinterChange(null, "uuid-2");

            Assert.Null(TakeStored(ReservedValueStoreKey.SelectedPrinterUuid));
            Assert.Null(TakeStored(ReservedValueStoreKey.SelectedPrinterModelNumber));
        }

        [Fact]
        public void SignIn_PutsTheAccountIdsOnLaterEventsUntilSignOut()
        {
            // With no logon service, the first event must carry no account ids.
            LogonServiceActive.Instance = null;
            Collector.SetupLoginHandler();
            Collector.SendConsentForTelemetry("Accept");
            Assert.False(Metadata(Published[0]).ContainsKey("accountLoginId"));

            var logonService = new LogonServiceActive();
            LogonServiceActive.Instance = logonService;
            try
            {
                // This is called again once Instance is set, so the login below reaches the
                // collector.
                Collector.SetupLoginHandler();
                logonService.Login("user-1", "stratus-1");
                Assert.Equal("user-1", Collector.DataCollectionServiceAccountId());
                Collector.SendConsentForTelemetry("Accept");
                logonService.Logout();
                Collector.SendConsentForTelemetry("Accept");
            }
            finally
            {
                // Reset so later tests start with no logon service.
                LogonServiceActive.Instance = null;
            }

            // Published[1] was sent while signed in. Published[2] was sent after Logout and must
            // have lost both ids.
            Assert.Equal("user-1", Metadata(Published[1])["accountLoginId"]);
            Assert.Equal("stratus-1", Metadata(Published[1])["stratusUserId"]);
            Assert.False(Metadata(Published[2]).ContainsKey("accountLoginId"));
            Assert.False(Metadata(Published[2]).ContainsKey("stratusUserId"));
            Assert.Null(Collector.DataCollectionServiceAccountId());
        }
    }
}
