using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Discord.Sdk;
using Hellmets.Core.Networking;
using Hellmets.Services.Exceptions;
using Hellmets.Services.Implementations;
using Hellmets.Services.Implementations.Offline;
using Hellmets.Services.Implementations.Steam;
using Hellmets.Services.Installers;
using Hellmets.Services.Interfaces;
using Hellmets.Services.Models.GameApi;
using Microsoft.AspNetCore.Builder;
using Reflex.Core;
using Servers;
using Steamworks;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using PlatformPlayer = Hellmets.Services.Models.Platform.PlayerDto;

namespace Hellmets.Tests;

// The backend stand-in in-process on a free loopback port.
public abstract class BackendTestBase : IDisposable
{
    private readonly WebApplication _app;
    protected readonly string Url;

    protected BackendTestBase()
    {
        EngineLoop.Reset();
        // Port 0 binds a free loopback port, and after start Urls.First() holds the real address.
        _app = Backend.Build(Array.Empty<string>());
        _app.Urls.Add("http://127.0.0.1:0");
        // Start and stop run on the thread pool and are waited on, so the constructor returns with
        // the backend already listening.
        Task.Run(() => _app.StartAsync()).Wait();
        // The trailing slash lets endpoints such as "auth/steam" be appended directly.
        Url = _app.Urls.First() + "/";
    }

    public void Dispose() => Task.Run(() => _app.StopAsync()).Wait();

    /// <summary>
    /// Hands out a fixed access token. Only GetAccessTokenAsync is used by the tests.
    /// </summary>
    protected sealed class TokenPlatform : IPlatformApiClient
    {
        private readonly string _token;
        public TokenPlatform(string token) => _token = token;
        public Task<string> GetAccessTokenAsync() => Task.FromResult(_token);
        public Task<PlatformPlayer> GetProfile() => null;
    }

    // Another player's sign-in, straight over HTTP.
    protected string SignIn(ulong steamId)
    {
        using var http = new HttpClient();
        var body = new StringContent($"{{\"steamId\":{steamId},\"name\":\"Gast{steamId}\"}}", Encoding.UTF8, "application/json");
        return JsonDocument.Parse(http.PostAsync(Url + "auth/steam", body).Result.Content.ReadAsStringAsync().Result).RootElement.GetProperty("token").GetString();
    }
}

public class OfflineServicesTests
{
    public OfflineServicesTests() => EngineLoop.Reset();

    [Fact]
    public void LobbyAndMatchFlowRefuseHostJoinAndStart()
    {
        var (lobby, flow) = (new OfflineLobbyService(), new OfflineMatchFlow());
        // Each call must throw when invoked, not through a faulted task; leaving and listing still
        // succeed.
        foreach (Func<Task> call in new Func<Task>[] { () => lobby.CreateAsync(default, 4), () => lobby.JoinAsync(1), () => flow.HostAsync("Prototype", 4, false, 0, 5, false, 0), () => flow.JoinAsync(Guid.NewGuid()), flow.StartAsync })
            ThrowsAtCall<InvalidOperationException>(call);
        Assert.True(flow.LeaveAsync().IsCompletedSuccessfully);
        Assert.Empty(Run(() => flow.GetLobbyListAsync()).Lobbies);
    }

    [Fact]
    public void PlayerDataSkinsShopCoinsAndProfile()
    {
        var state = new OfflineState();
        var client = new OfflineGameApiClient(state);
        int connected = 0;
        InitPlayerData data = null;
        client.OnConnectedToServices += () => connected++;
        client.OnPlayerDataLoaded += loaded => data = loaded;
        // Events are delivered on engine frames, so each Init is followed by a frame before the
        // counters are read.
        EngineLoop.RunFrame();
        client.Init();
        // A second Init while connected raises no second connect event. After Stop, Init connects
        // again, giving 2.
        client.Init();
        EngineLoop.RunFrame();
        Assert.Equal(1, connected);
        client.Stop();
        client.Init();
        client.GetInitPlayerData();
        EngineLoop.RunFrame();
        Assert.Equal((2, 5000, "Prototype"), (connected, data.Balance, data.AvailableMaps.Single().Name));
        // Unknown or blank parts and unset parts all fall back to "Hellmet"; a known name is kept.
        SkinDataDto skin = Run(() => client.SetSkin(new SkinDataDto { Helmet = "Prototype", Face = "Fremd", Body = " " }));
        Assert.Equal(new[] { "Prototype", "Hellmet", "Hellmet", "Hellmet", "Hellmet" }, new[] { skin.Helmet, skin.Face, skin.Body, skin.Legs, skin.Platform });

        var shop = new OfflineShopApiClient(state);
        ShopEntryDto entry = Run(() => shop.GetOffer()).Items.Single();
        Assert.True(entry.Owned);
        // Buying an owned skin charges nothing, so the balance stays at 5000.
        Assert.Equal(5000, Run(() => shop.Purchase(entry.Id)).Balance);
        Assert.Equal(404, ThrowsAtCall<ApiException>(() => shop.Purchase(Guid.NewGuid())).StatusCode);
        state.OwnedSkins.Remove("Prototype");
        // With 499, the 500-coin skin is refused with 409. The test product adds 500 (999), and
        // buying leaves 999 - 500 = 499.
        state.Balance = 499;
        Assert.Equal(409, ThrowsAtCall<ApiException>(() => shop.Purchase(entry.Id)).StatusCode);
        Assert.Equal(999, Run(() => new OfflineCurrencyPurchaseFlow(state).BuyTestProductAsync()).Balance);
        Assert.Equal(499, Run(() => shop.Purchase(entry.Id)).Balance);
        var platform = new OfflinePlatformApiClient(state);
        Assert.Equal("offline-mock-token", Run(() => platform.GetAccessTokenAsync()));
        Assert.Equal("User", Run(() => platform.GetProfile()).Roles.Single());
    }
}

public class OnlineServicesTests : BackendTestBase
{
    private readonly PlatformAuthClient _platform;
    private readonly ApiClient _api;

    public OnlineServicesTests()
    {
        _platform = new PlatformAuthClient(Url);
        _api = new ApiClient(Url, _platform);
    }

    private static void StartSteam()
    {
        SteamStandIn.Reset();
        new GameObject("Steam").AddComponent<SteamManager>();
    }

    [Fact]
    public void SignInPlayerDataAndSkins()
    {
        var game = new GameApiClient(_platform, _api);
        bool connected = false;
        InitPlayerData data = null;
        game.OnConnectedToServices += () => connected = true;
        game.OnPlayerDataLoaded += loaded => data = loaded;
        // Without Steam there is no identity to sign in with; the next call tries again.
        Assert.Throws<InvalidOperationException>(() => Run(() => game.Init()));
        StartSteam();
        Run(() => game.Init());
        Until(() => connected);
        Run(() => game.GetInitPlayerData());
        Until(() => data != null);
        Assert.Equal((5000, "Hellmet", "Hellmet"), (data.Balance, data.AvailableSkins.Single(), data.CurrentSkin.Helmet));
        Assert.Equal("Hellmet", Run(() => game.SetSkin(new SkinDataDto { Face = "Hellmet" })).Legs);
        PlatformPlayer profile = Run(() => _platform.GetProfile());
        Assert.Equal((SteamUser.GetSteamID().m_SteamID.ToString(), "User"), (profile.Subject, profile.Roles.Single()));

        // A token the backend doesn't know is refused with 401, and the exception names the
        // endpoint.
        ApiException refused = Assert.Throws<ApiException>(() => Run(() => new ApiClient(Url, new TokenPlatform("falsch")).Get<InitPlayerData>("player/init")));
        Assert.Equal((401, "player/init"), (refused.StatusCode, refused.Endpoint));
    }

    [Fact]
    public void ShopAndCurrencyPurchaseEndUnpaid()
    {
        StartSteam();
        var shop = new ShopApiClient(_api);
        ShopOfferDto offer = Run(() => shop.GetOffer());
        ShopEntryDto cheap = offer.Items.OrderBy(item => item.Price).First(), dear = offer.Items.OrderBy(item => item.Price).Last();
        Assert.Equal((5000, false), (offer.Balance, cheap.Owned));
        Assert.Equal(5000 - cheap.Price, Run(() => shop.Purchase(cheap.Id)).Balance);
        // A second purchase of an owned skin charges nothing again.
        Assert.Equal(5000 - cheap.Price, Run(() => shop.Purchase(cheap.Id)).Balance);
        // The dearest skin costs more than what is left, so it is refused with 409.
        Assert.Equal(409, Refused(() => shop.Purchase(dear.Id)));
        Assert.Equal(cheap.SkinName, Run(() => new GameApiClient(_platform, _api).SetSkin(new SkinDataDto { Body = cheap.SkinName })).Body);

        var billing = new CurrencyPurchaseApiClient(_api);
        // The Steam flow ends unpaid with 402 and leaves the balance alone.
        Assert.Equal(402, Refused(() => new SteamCurrencyPurchaseFlow(billing).BuyTestProductAsync()));
        Assert.Equal(5000 - cheap.Price, Run(() => shop.GetOffer()).Balance);
        CurrencyOrderDto order = Run(() => billing.CreateOrder());
        // Marking the order paid through the backend's test hook lets completion credit 500: 5000
        // - price becomes 5500 - price.
        Assert.True(!order.Paid && Backend.MarkOrderPaidForTest(order.OrderId));
        Assert.Equal(5500 - cheap.Price, Run(() => billing.CompleteOrder(order.OrderId)).Balance);
    }
}

public class MatchFlowTests : BackendTestBase
{
    private readonly SteamLobbyService _lobby;
    private readonly MatchApiClient _matchApi;
    private readonly MatchFlowService _flow;
    private LobbyStateDto _state;
    private GameServerInfo _allocated;
    private string _failure;

    public MatchFlowTests()
    {
        SteamStandIn.Reset();
        new GameObject("Steam").AddComponent<SteamManager>();
        _lobby = new SteamLobbyService();
        _matchApi = new MatchApiClient(new ApiClient(Url, new PlatformAuthClient(Url)));
        _flow = new MatchFlowService(_lobby, _matchApi, new DiscordService(0));
        _flow.OnLobbyStateChanged += state => _state = state;
        _flow.OnGameAllocated += info => _allocated = info;
        _flow.OnMatchFailed += reason => _failure = reason;
    }

    private string LobbyData(string key) => SteamMatchmaking.GetLobbyData(new CSteamID(_lobby.CurrentLobbyId), key);

    [Fact]
    public void HostListTeamsStartAndLeave()
    {
        Run(() => _flow.HostAsync("Prototype", 4, false, 0, 5, false, 2));
        Assert.True(_flow.IsHost && _flow.IsInLobby);
        Assert.Equal(("In Lobby", "Prototype • 1/4 Players"), (Client.LastActivity.Details(), Client.LastActivity.State()));
        // Two bots show as "2" in the lobby data, and their teams as "0,0", one entry per bot.
        Assert.Equal(new[] { "Prototype", "4", "2", "0,0", "hellmets" }, new[] { "map", "maxplayers", "botcount", "botteams", "game" }.Select(LobbyData));
        Guid matchId = Guid.Parse(LobbyData("match"));
        LobbyDto listed = Run(() => _flow.GetLobbyListAsync()).Lobbies[SteamIdGuid.ToGuid(_lobby.CurrentLobbyId)];
        Assert.Equal(("Prototype", 4, 1), (listed.MapName, listed.MaxPlayers, listed.NumPlayers));

        SteamStandIn.AddMember(new CSteamID(_lobby.CurrentLobbyId), 42, "Gast");
        Run(() => _flow.SetTeamAsync(2));
        Run(() => _flow.SetBotTeamAsync(1, 3));
        // Bot index 5 does not exist with two bots, so BotTeams stays { 0, 3 }.
        Run(() => _flow.SetBotTeamAsync(5, 3));
        Assert.Equal(new byte[] { 2, 2 }, _state.Players.Select(player => player.Team));
        Assert.Equal(new byte[] { 0, 3 }, _state.BotTeams);

        int started = 0;
        _flow.OnHostStarted += () => started++;
        Run(() => _flow.StartAsync());
        Until(() => _allocated != null);
        Assert.Equal("1", LobbyData("started"));
        Assert.True(_allocated.Ip == "127.0.0.1" && _allocated.Port > 0 && _allocated.JoinTicket.Length > 0);

        // Later data changes, with the flag still set, start nothing again.
        _allocated = null;
        Run(() => _flow.SetBotTeamAsync(0, 1));
        // The delay gives a second allocation time to show up if the flag were ignored.
        Run(() => Task.Delay(500));
        Assert.True(started == 1 && _allocated == null);

        bool closed = false;
        _flow.OnLobbyClosed += () => closed = true;
        Run(() => _flow.LeaveAsync());
        Assert.True(closed && !_flow.IsInLobby && Client.LastActivity.Details() == "In Menu");
        // The host leaving ends the match on the backend, so its status is gone with 404.
        Assert.Equal(404, Refused(() => _matchApi.GetStatus(matchId)));
    }

    [Fact]
    public void JoinRefusesLobbyWithoutMatchAndFollowsInvitedHost()
    {
        // The lobby's "match" value is not a Guid. The join fails and the local user doesn't
        // remain a member, leaving one.
        var broken = SteamStandIn.AddLobby(9, "Fremder", new() { ["game"] = "hellmets", ["match"] = "kaputt" });
        Assert.Throws<InvalidOperationException>(() => Run(() => _flow.JoinAsync(SteamIdGuid.ToGuid(broken.m_SteamID))));
        Assert.True(!_flow.IsInLobby && SteamMatchmaking.GetNumLobbyMembers(broken) == 1);

        // The lobby belongs to another signed-in player, Steam id 7, who also owns the match.
        var hostApi = new MatchApiClient(new ApiClient(Url, new TokenPlatform(SignIn(7))));
        Guid matchId = Run(() => hostApi.CreateMatch("Prototype", 4, 0, 5, false, 0));
        var lobby = SteamStandIn.AddLobby(7, "Gastgeber", new() { ["game"] = "hellmets", ["map"] = "Prototype", ["maxplayers"] = "4", ["match"] = matchId.ToString() });
        Guid invited = Guid.Empty;
        _flow.OnInviteAccepted += id => invited = id;
        // Accepting an invite only reports the lobby's id; joining is a separate call.
        SteamStandIn.RaiseJoinRequest(lobby);
        Until(() => invited != Guid.Empty);
        Run(() => _flow.JoinAsync(invited));
        Assert.True(_flow.IsInLobby && !_flow.IsHost);
        Assert.Equal(new[] { "Gastgeber", _flow.LocalDisplayName }, _state.Players.Select(player => player.PlayerName));

        bool started = false;
        _flow.OnHostStarted += () => started = true;
        // The backend start comes before the lobby flag, so the guest finds an allocation once it
        // sees "started".
        Run(() => hostApi.StartMatch(matchId));
        SteamStandIn.SetLobbyData(lobby, "started", "1");
        Until(() => _allocated != null);
        Assert.True(started);
        Assert.Equal(("On the battlefield", "Prototype • 2 Players"), (Client.LastActivity.Details(), Client.LastActivity.State()));
        Assert.Equal(Run(() => hostApi.GetStatus(matchId)).Port, _allocated.Port);
        Run(() => _flow.LeaveAsync());
        // A guest leaving removes only itself; the host stays.
        Assert.Equal(1, SteamMatchmaking.GetNumLobbyMembers(lobby));
    }

    [Fact]
    public void FailedAllocationEndsThePolling()
    {
        // A map the backend can't allocate ends the polling with a failure naming the map, and no
        // lobby stays listed.
        Run(() => _flow.HostAsync("Nirgendwo", 2, true, 0, 5, false, 0));
        Run(() => _flow.StartAsync());
        Until(() => _failure != null);
        Assert.Contains("Nirgendwo", _failure);
        Assert.Empty(Run(() => _flow.GetLobbyListAsync()).Lobbies);
    }
}

public class ServiceUiAndRootTests
{
    private readonly Container _container = StartHost(false);

    [Fact]
    public void RootInstallerResolvesEveryContract()
    {
        Type[] contracts = { typeof(IConnectionInfoProvider), typeof(IInputHandler), typeof(IAudioManager), typeof(IConfirmationBox), typeof(IProgressIndicator),
            typeof(ISkinProvider), typeof(NetworkManager), typeof(IPlatformApiClient), typeof(ILobbyService), typeof(IDiscordService), typeof(IGameApiClient),
            typeof(IApiClient), typeof(IMatchApiClient), typeof(IShopApiClient), typeof(ICurrencyPurchaseApiClient), typeof(ICurrencyPurchaseFlow), typeof(IMatchFlow) };
        foreach (Type contract in contracts) Assert.IsAssignableFrom(contract, _container.Resolve(contract));
        Assert.IsType<MatchFlowService>(_container.Resolve<IMatchFlow>());

        // The offline branch (not chosen today) has all that its services and the game scene inject.
        var offline = new ContainerBuilder();
        // InstallOfflineDependencies is private and reached by name, so renaming it breaks this
        // test.
        typeof(RootInstaller).GetMethod("InstallOfflineDependencies", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { offline });
        Container offlineContainer = offline.Build();
        // The offline branch registers no backend API clients, so those three contracts are left
        // out.
        foreach (Type contract in contracts.Except(new[] { typeof(IApiClient), typeof(IMatchApiClient), typeof(ICurrencyPurchaseApiClient) }))
            Assert.IsAssignableFrom(contract, offlineContainer.Resolve(contract));
        Assert.IsType<OfflineMatchFlow>(offlineContainer.Resolve<IMatchFlow>());
    }

    [Fact]
    public void ConfirmationDialogConfirmsCancelsAndDropsWithoutView()
    {
        var box = _container.Resolve<IConfirmationBox>();
        int confirmed = 0, cancelled = 0;
        // With no view loaded, Show is dropped. Its onConfirm never runs, which is why confirmed
        // reads 1 after the later click.
        box.Show("Titel", "Text", onConfirm: () => confirmed++);
        Assert.False(box.IsVisible);

        SceneManager.LoadScene("Boot");
        VisualElement root = Root(First<Hellmets.UI.Components.ConfirmationBoxController>());
        box.Show("Verlassen?", "Die Partie endet.", ConfirmationSeverity.Error, () => confirmed++, () => cancelled++, "Ja", "Nein");
        Assert.True(box.IsVisible);
        // The second label holds the message; the first holds the title.
        Assert.Equal("Die Partie endet.", root.Query<Label>().ToList()[1].text);
        Button yes = ButtonOf(root, "Ja");
        // Error severity marks the confirm button as a danger button.
        Assert.True(yes.ClassListContains("button-danger"));
        yes.Click();
        Assert.True(confirmed == 1 && cancelled == 0 && !box.IsVisible);

        box.Show("Frage", "Abbrechen?", ConfirmationSeverity.Warning, () => confirmed++, () => cancelled++);
        Assert.True(box.TryCancel());
        Assert.Equal((1, 1), (confirmed, cancelled));
        EngineLoop.RunFrame();
        Assert.False(box.TryCancel());
    }

    [Fact]
    public void BusyOverlayCountsNestedShowAndHide()
    {
        var busy = _container.Resolve<IProgressIndicator>();
        // With no view, Show and Hide have no effect and leave no count behind.
        busy.Show("ohne View");
        busy.Hide();
        SceneManager.LoadScene("Boot");
        VisualElement root = Root(First<Hellmets.UI.Components.ProgressIndicatorController>());
        var menu = new Button(null);
        root.Add(menu);
        menu.Focus();
        busy.Show("Verbinde...");
        EngineLoop.RunFrame();
        Label label = root.Q<Label>();
        Assert.True(Shown(label));
        // The nested Show without a message hides the label until SetMessage.
        busy.Show();
        Assert.False(Shown(label));
        busy.SetMessage("Lade Karte...");
        Assert.True(label.text == "Lade Karte..." && Shown(label));
        // Two Shows need two Hides. After the first one the count is 1 and the overlay stays; the
        // third Hide adds nothing.
        busy.Hide();
        Assert.True(Shown(label));
        busy.Hide();
        busy.Hide();
        // Once hidden, SetMessage does not bring the overlay back.
        busy.SetMessage("zu spaet");
        Assert.False(Shown(label));
        // The later Displays, with the backdrop focused, keep the player's focus for Hide.
        Assert.Same(menu, menu.focusController.focusedElement);
    }
}
