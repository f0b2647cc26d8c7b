/*
 * Registers the game's services in a Reflex container, choosing either offline implementations or
 * online ones backed by a web API, Steam lobbies and Discord. Both sets first register the same
 * six local services, and every binding is a singleton. Eager bindings are built together with the
 * container, while Lazy ones wait until first resolved. Factories resolve their own dependencies
 * from the container, so the order of registration does not decide the order of construction.
 */
using System;
using Hellmets.Boot;
using Hellmets.Core.Networking;
using Hellmets.Services.Implementations;
using Hellmets.Services.Implementations.Local;
using Hellmets.Services.Implementations.Offline;
using Hellmets.Services.Implementations.Steam;
using Hellmets.Services.Interfaces;
using Reflex.Core;
using Reflex.Enums;
using UnityEngine;
using Resolution = Reflex.Enums.Resolution;

namespace Hellmets.Services.Installers
{
    public class RootInstaller : MonoBehaviour, IInstaller
    {
        private static string GetBaseUrl()
        {
            // HELLMETS_API_URL overrides the built-in default. An unset variable falls back to the
            // default, while an empty one is used as it is.
            return Environment.GetEnvironmentVariable("HELLMETS_API_URL") ?? "https://api.hellmets.example/";
        }

        private static bool IsOfflineMode()
        {
            return false;
        }

        public void InstallBindings(ContainerBuilder builder)
        {
            // The offline branch returns early, so the two sets of bindings never mix.
            if (IsOfflineMode())
            {
                InstallOfflineDependencies(builder);
                return;
            }
            InstallOnlineDependencies(builder);
        }

        /// <summary>
        /// Binds offline implementations of the network-facing services; the platform, game, shop
        /// and purchase clients all receive one shared OfflineState instance.
        /// </summary>
        private static void InstallOfflineDependencies(ContainerBuilder builder)
        {
            // connectionInfoProvider
            builder
                .RegisterType(typeof(ConnectionInfoProvider), new[] {
                            typeof(IConnectionInfoProvider)}, Lifetime.Singleton, Resolution.Eager);

            // inputHandler
            builder
                .RegisterType(typeof(InputHandler), new[] { typeof(IInputHandler) }, Lifetime.Singleton, Resolution.Eager);

            // audioManager
            builder
                .RegisterType(typeof(AudioManager), new[] { typeof(IAudioManager) }, Lifetime.Singleton, Resolution.Eager);

            // confirmationBox
            builder
                .RegisterType(typeof(ConfirmationBoxService), new[] { typeof(IConfirmationBox) }, Lifetime.Singleton, Resolution.Eager);

            // progressIndicator
            builder
                .RegisterType(typeof(ProgressIndicatorService), new[] { typeof(IProgressIndicator) }, Lifetime.Singleton, Resolution.Eager);

            // skinProvider
            builder
                .RegisterType(typeof(ResourcesSkinProvider), new[] { typeof(ISkinProvider) }, Lifetime.Singleton, Resolution.Eager);
            // NetworkManager is bound under its own class rather than an interface and is built
            // only on first request.
            builder.RegisterType(typeof(NetworkManager), new[] { typeof(NetworkManager) }, Lifetime.Singleton, Resolution.Lazy);

            // Created once here, outside any factory, so every offline client built below receives
            // this same instance.
            OfflineState offlineState = new OfflineState();

            // platformApiClient
            builder
                .RegisterFactory<IPlatformApiClient>(container =>
                {
                    return new OfflinePlatformApiClient(offlineState);
                }, Lifetime.Singleton, Resolution.Lazy);

            // discordService
            builder
                .RegisterFactory<IDiscordService>(container =>
                {
                    return new OfflineDiscordService();
                }, Lifetime.Singleton, Resolution.Eager);

            // lobbyService
            builder
                .RegisterFactory<ILobbyService>(container =>
                {
                    return new OfflineLobbyService();
                }, Lifetime.Singleton, Resolution.Lazy);

            // gameApiClient
            builder
                .RegisterFactory<IGameApiClient>(container =>
                {
                    return new OfflineGameApiClient(offlineState);
                }, Lifetime.Singleton, Resolution.Eager);

            // shopApiClient
            builder
                .RegisterFactory<IShopApiClient>(container =>
                {
                    return new OfflineShopApiClient(offlineState);
                }, Lifetime.Singleton, Resolution.Eager);

            // currencyPurchaseFlow
            builder
                .RegisterFactory<ICurrencyPurchaseFlow>(container =>
                {
                    // The offline purchase flow also uses the shared state and is built only when
                    // first requested.
                    return new OfflineCurrencyPurchaseFlow(offlineState);
                }, Lifetime.Singleton, Resolution.Lazy);

            // matchFlow
            builder
                .RegisterFactory<IMatchFlow>(container =>
                {
                    // The offline match flow takes no lobby or API dependency from the container.
                    return new OfflineMatchFlow();
                }, Lifetime.Singleton, Resolution.Lazy);
        }

        /// <summary>
        /// Binds the online clients: all API clients reach the server through the single
        /// IApiClient, which uses the shared base URL and the platform client.
        /// </summary>
        private static void InstallOnlineDependencies(ContainerBuilder builder)
        {
            ulong discordAppId = 0UL;

            // Read once per install and captured by the factories below, so a later change to the
            // environment variable has no effect until the next install.
            string baseUrl = GetBaseUrl();

            // connectionInfoProvider
            builder
                .RegisterType(typeof(ConnectionInfoProvider), new[] {
                            typeof(IConnectionInfoProvider)}, Lifetime.Singleton, Resolution.Eager);

            // inputHandler
            builder
                .RegisterType(typeof(InputHandler), new[] { typeof(IInputHandler) }, Lifetime.Singleton, Resolution.Eager);

            // audioManager
            builder
                .RegisterType(typeof(AudioManager), new[] { typeof(IAudioManager) }, Lifetime.Singleton, Resolution.Eager);

            // confirmationBox
            builder
                .RegisterType(typeof(ConfirmationBoxService), new[] { typeof(IConfirmationBox) }, Lifetime.Singleton, Resolution.Eager);

            // progressIndicator
            builder
                .RegisterType(typeof(ProgressIndicatorService), new[] { typeof(IProgressIndicator) }, Lifetime.Singleton, Resolution.Eager);

            // skinProvider
            builder
                .RegisterType(typeof(ResourcesSkinProvider), new[] { typeof(ISkinProvider) }, Lifetime.Singleton, Resolution.Eager);
            // As in the offline set, this is built on first request under its own type.
            builder.RegisterType(typeof(NetworkManager), new[] { typeof(NetworkManager) }, Lifetime.Singleton, Resolution.Lazy);

            // platformApiClient
            builder
                .RegisterFactory<IPlatformApiClient>(container =>
                {
                    // Bound lazily, but the eager ApiClient and GameApiClient resolve it, so it is
                    // built together with the container.
                    return new PlatformAuthClient(baseUrl);
                }, Lifetime.Singleton, Resolution.Lazy);

            // lobbyService
            builder
                .RegisterType(typeof(SteamLobbyService), new[] { typeof(ILobbyService) }, Lifetime.Singleton, Resolution.Lazy);

            // discordService
            builder
                .RegisterFactory<IDiscordService>(container =>
                {
                    // The SDK client is created as soon as the container is built, because this
                    // binding is eager.
                    return new DiscordService(discordAppId);
                }, Lifetime.Singleton, Resolution.Eager);

            // gameApiClient
            builder
                .RegisterFactory<IGameApiClient>(container =>
                {
                    // Runs only when the binding is resolved, so it may depend on IApiClient even
                    // though that is registered further down.
                    IPlatformApiClient platformApiClient = container.Resolve<IPlatformApiClient>();
                    IApiClient apiClient = container.Resolve<IApiClient>();
                    return new GameApiClient(platformApiClient, apiClient);
                }, Lifetime.Singleton, Resolution.Eager);

            // apiClient
            builder
                .RegisterFactory<IApiClient>(container =>
                {
                    IPlatformApiClient platformApiClient = container.Resolve<IPlatformApiClient>();
                    // Every online client that resolves IApiClient shares this singleton and its
                    // base URL.
                    return new ApiClient(baseUrl, platformApiClient);
                }, Lifetime.Singleton, Resolution.Eager);

            // matchApiClient
            builder
                .RegisterFactory<IMatchApiClient>(container =>
                {
                    IApiClient apiClient = container.Resolve<IApiClient>();
                    return new MatchApiClient(apiClient);
                }, Lifetime.Singleton, Resolution.Eager);

            // shopApiClient
            builder
                .RegisterFactory<IShopApiClient>(container =>
                {
                    IApiClient apiClient = container.Resolve<IApiClient>();
                    return new ShopApiClient(apiClient);
                }, Lifetime.Singleton, Resolution.Eager);

            // currencyPurchaseApiClient
            builder
                .RegisterFactory<ICurrencyPurchaseApiClient>(container =>
                {
                    IApiClient apiClient = container.Resolve<IApiClient>();
                    return new CurrencyPurchaseApiClient(apiClient);
                }, Lifetime.Singleton, Resolution.Eager);

            // currencyPurchaseFlow
            builder
                .RegisterFactory<ICurrencyPurchaseFlow>(container =>
                {
                    ICurrencyPurchaseApiClient currencyPurchaseApiClient = container.Resolve<ICurrencyPurchaseApiClient>();
                    // Purchases go through Steam and the purchase API client, and the flow is
                    // built only when first requested.
                    return new SteamCurrencyPurchaseFlow(currencyPurchaseApiClient);
                }, Lifetime.Singleton, Resolution.Lazy);

            // matchFlow
            builder
                .RegisterFactory<IMatchFlow>(container =>
                {
                    // Resolving this also builds SteamLobbyService if nothing has built it yet,
                    // and the new MatchFlowService subscribes to its events in its constructor.
                    ILobbyService lobbyService = container.Resolve<ILobbyService>();
                    IMatchApiClient matchApiClient = container.Resolve<IMatchApiClient>();
                    IDiscordService discordService = container.Resolve<IDiscordService>();
                    return new MatchFlowService(lobbyService, matchApiClient, discordService);
                }, Lifetime.Singleton, Resolution.Lazy);
        }
    }
}
