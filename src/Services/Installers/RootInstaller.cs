using System;
using Hellmets.Boot;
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
        private static string GetIp()
        {
            return Environment.GetEnvironmentVariable("HELLMETS_API_URL") ?? "https://api.hellmets.example/";
        }

        /// <summary>
        /// Always false here, so only the online branch is ever installed.
        /// </summary>
        private static bool IsOfflineMode()
        {
            return false;
        }

        public void InstallBindings(ContainerBuilder builder)
        {
            // The offline branch returns early so the two branches never register the same
            // contract twice.
            if (IsOfflineMode())
            {
                InstallOfflineDependencies(builder);
                return;
            }
            InstallOnlineDependencies(builder);
        }

        private static void InstallOfflineDependencies(ContainerBuilder builder)
        {
            // connectionInfoProvider
            builder
                .RegisterType(typeof(Hellmets.Services.Implementations.Local.ConnectionInfoProvider), new[] {
                            typeof(Hellmets.Services.Interfaces.IConnectionInfoProvider)}, Reflex.Enums.Lifetime.Singleton, Reflex.Enums.Resolution.Eager);

            // inputHandler
            builder
                .RegisterType(typeof(Hellmets.Boot.InputHandler), new[] { typeof(Hellmets.Services.Interfaces.IInputHandler) }, Reflex.Enums.Lifetime.Singleton, Reflex.Enums.Resolution.Eager);

            // audioManager
            builder
                .RegisterType(typeof(Hellmets.Services.Implementations.AudioManager), new[] { typeof(Hellmets.Services.Interfaces.IAudioManager) }, Reflex.Enums.Lifetime.Singleton, Reflex.Enums.Resolution.Eager);

            // confirmationBox
            builder
                .RegisterType(typeof(Hellmets.Services.Implementations.ConfirmationBoxService), new[] { typeof(Hellmets.Services.Interfaces.IConfirmationBox) }, Reflex.Enums.Lifetime.Singleton, Reflex.Enums.Resolution.Eager);

            // progressIndicator
            builder
                .RegisterType(typeof(Hellmets.Services.Implementations.ProgressIndicatorService), new[] { typeof(Hellmets.Services.Interfaces.IProgressIndicator) }, Reflex.Enums.Lifetime.Singleton, Reflex.Enums.Resolution.Eager);

            // skinProvider
            builder
                .RegisterType(typeof(ResourcesSkinProvider), new[] { typeof(ISkinProvider) }, Lifetime.Singleton, Reflex.Enums.Resolution.Eager);
            builder.RegisterType(typeof(Hellmets.Core.Networking.NetworkManager), new[] { typeof(Hellmets.Core.Networking.NetworkManager) }, Lifetime.Singleton, Resolution.Lazy);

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
                    OfflineDiscordService gameApiClient = new OfflineDiscordService();
                    return gameApiClient;
                }, Lifetime.Singleton, Resolution.Eager);

            // lobbyService
            builder
                .RegisterFactory<ILobbyService>(container =>
                {
                    return
                    new OfflineLobbyService();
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
                    return new OfflineCurrencyPurchaseFlow(offlineState);
                }, Lifetime.Singleton, Resolution.Lazy);

            // matchFlow
            builder
                .RegisterFactory<IMatchFlow>(container =>
                {
                    return new OfflineMatchFlow();
                }, Lifetime.Singleton, Resolution.Lazy);
        }

        private static void InstallOnlineDependencies(ContainerBuilder builder)
        {
            // Passed unchanged to the Discord client; the value chosen here is the application id
            // used for rich presence.
            ulong discordAppId = 0UL;

            // The same base address feeds both the platform auth client and the general API
            // client.
            string ip = GetIp();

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
                .RegisterType(typeof(ResourcesSkinProvider), new[] { typeof(ISkinProvider) }, Lifetime.Singleton, Reflex.Enums.Resolution.Eager);
            builder.RegisterType(typeof(Hellmets.Core.Networking.NetworkManager), new[] { typeof(Hellmets.Core.Networking.NetworkManager) }, Lifetime.Singleton, Resolution.Lazy);

            // apiClientFactory
            builder
                .RegisterFactory<IPlatformApiClient>(container =>
                {
                    // Lazy, but resolved as soon as an eager client that depends on it is built.
                    return new PlatformAuthClient(ip);
                }, Lifetime.Singleton, Resolution.Lazy);

            // lobbyService
            builder
                .RegisterType(typeof(SteamLobbyService), new[] { typeof(ILobbyService) }, Lifetime.Singleton, Resolution.Lazy);

            // discordService
            builder
                .RegisterFactory<IDiscordService>(container =>
                {
                    // Eager, so the Discord client is created and given its application id at
                    // container build time, before any status is published.
                    DiscordService discordService = new DiscordService(discordAppId);
                    return discordService;
                }, Lifetime.Singleton, Resolution.Eager);

            // gameApiClient
            builder
                .RegisterFactory<IGameApiClient>(container =>
                {
                    // Registered before IApiClient, which is fine because Reflex resolves by
                    // contract when the factory runs, not by registration order.
                    IPlatformApiClient apiClientFactory = container.Resolve<IPlatformApiClient>();
                    IApiClient localApiClient = container.Resolve<IApiClient>();
                    GameApiClient gameApiClient = new GameApiClient(apiClientFactory, localApiClient);
                    return gameApiClient;
                }, Lifetime.Singleton, Resolution.Eager);

            // apiClient
            builder
                .RegisterFactory<IApiClient>(container =>
                {
                    IPlatformApiClient apiClientFactory = container.Resolve<IPlatformApiClient>();
                    // Each API client below shares this one singleton, so auth state held by it is
                    // common to match, shop and purchase calls.
                    ApiClient localApiClient = new ApiClient(ip, apiClientFactory);
                    return localApiClient;
                }, Lifetime.Singleton, Resolution.Eager);

            // matchApiClient
            builder
                .RegisterFactory<IMatchApiClient>(container =>
                {
                    IApiClient localApiClient = container.Resolve<IApiClient>();
                    MatchApiClient matchApiClient = new MatchApiClient(localApiClient);
                    return matchApiClient;
                }, Lifetime.Singleton, Resolution.Eager);

            // shopApiClient
            builder
                .RegisterFactory<IShopApiClient>(container =>
                {
                    IApiClient localApiClient = container.Resolve<IApiClient>();
                    ShopApiClient shopApiClient = new ShopApiClient(localApiClient);
                    return shopApiClient;
                }, Lifetime.Singleton, Resolution.Eager);

            // currencyPurchaseApiClient
            builder
                .RegisterFactory<ICurrencyPurchaseApiClient>(container =>
                {
                    IApiClient localApiClient = container.Resolve<IApiClient>();
                    CurrencyPurchaseApiClient currencyPurchaseApiClient = new CurrencyPurchaseApiClient(localApiClient);
                    return currencyPurchaseApiClient;
                }, Lifetime.Singleton, Resolution.Eager);

            // currencyPurchaseFlow
            builder
                .RegisterFactory<ICurrencyPurchaseFlow>(container =>
                {
                    ICurrencyPurchaseApiClient currencyPurchaseApiClient = container.Resolve<ICurrencyPurchaseApiClient>();
                    SteamCurrencyPurchaseFlow currencyPurchaseFlow = new SteamCurrencyPurchaseFlow(currencyPurchaseApiClient);
                    return currencyPurchaseFlow;
                }, Lifetime.Singleton, Resolution.Lazy);

            // matchFlow
            builder
                .RegisterFactory<IMatchFlow>(container =>
                {
                    // Lazy, so the Steam lobby service is first created here, when the match flow
                    // is first requested.
                    ILobbyService lobbyService = container.Resolve<ILobbyService>();
                    IMatchApiClient matchApiClient = container.Resolve<IMatchApiClient>();
                    IDiscordService discordService = container.Resolve<IDiscordService>();
                    MatchFlowService matchFlow = new MatchFlowService(lobbyService, matchApiClient, discordService);
                    return matchFlow;
                }, Lifetime.Singleton, Resolution.Lazy);
        }
    }
}
