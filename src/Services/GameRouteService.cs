/*
 * Moves a running game's server traffic between the direct path and a relay tunnel, and falls back
 * to DIRECT whenever the relay cannot be set up, measured or kept healthy. StartAsync resolves the
 * game's endpoints and probes the direct path. It then pins the relay host to the physical
 * gateway, brings up the tunnel, saves a rollback journal, installs per-address routes, probes
 * again through the relay and lets SelectRoute decide whether to keep it. While the relay stays
 * on, a background loop restores the pin, re-measures in Auto mode, checks the game process and
 * handshake, and routes newly seen endpoints. StopCoreAsync handles most teardown and undoes
 * routes, pin and tunnel from the in-memory or persisted journal, and RecoverAfterCrashAsync does
 * the same after an abrupt exit. StartAsync and StopAsync are serialized by one semaphore, and
 * each state change replaces the snapshot and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Holds one route session at a time: _journal, _watch and _snapshot all describe the current
/// session and are replaced, not merged, when a new one starts.
/// </summary>
public sealed class GameRouteService
{
    /// <summary>
    /// Both the direct and the relay measurement pass this packet count to PingHostAsync, so their
    /// averages come from the same number of packets; ProbeTimeoutMs is the timeout handed over
    /// with it.
    /// </summary>
    private const int ProbePackets = 12;
    private const int ProbeTimeoutMs = 1000;
    /// <summary>
    /// The comparer makes matching case-insensitive, so "CS2" and "cs2" both pass
    /// IsSupportedGameId; SelfCheck tests these same four ids by name.
    /// </summary>
    private static readonly HashSet<string> SupportedGameIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "fortnite","cs2","dota2","roblox"
    };
    private readonly LogService _log;
    private readonly NetworkDiagnosticsService _diagnostics;
    private readonly AdminService _admin;
    /// <summary>
    /// Called on every StartAsync, so a change in PRO status applies at the next start without
    /// rebuilding the service.
    /// </summary>
    private readonly Func<bool> _hasProAccess;
    /// <summary>
    /// Serializes StartAsync and StopAsync so only one evaluation or teardown touches routes,
    /// journal and tunnel at a time; the watch loops also go through it by calling those methods.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SplitTunnelManager _split;
    /// <summary>
    /// Token source of the single background loop, either the relay watch or the endpoint watch;
    /// starting either loop cancels the previous one, and StopCoreAsync cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _watch;
    /// <summary>
    /// In-memory copy of the rollback record that RouteJournalStore persists; it is null when no
    /// relay session is set up.
    /// </summary>
    private RouteJournal? _journal;
    /// <summary>
    /// Every assignment in this class stores a new object instead of mutating it, so a reader of
    /// Snapshot or a Changed handler sees one consistent state.
    /// </summary>
    private GameRouteSnapshot _snapshot = new();
    /// <summary>
    /// The split-tunnel manager belongs to this service and is shared by setup, the watch loop and
    /// rollback.
    /// </summary>
    public GameRouteService(LogService log, NetworkDiagnosticsService diagnostics, AdminService admin, Func<bool> hasProAccess)
    { _log=log; _diagnostics=diagnostics; _admin=admin; _hasProAccess=hasProAccess; _split=new(_log); }
    public GameRouteSnapshot Snapshot => _snapshot;
    public event Action<GameRouteSnapshot>? Changed;
    /// <summary>
    /// Several outcomes return success with no relay: no endpoint yet, Direct mode, an untrusted
    /// probe, a relay that lost, or a finished test. The second result argument is true only when
    /// administrator rights are missing.
    /// </summary>
    public async Task<GameRouteResult> StartAsync(GameProcessCandidate game,GameRouteMode mode,CancellationToken cancellationToken=default)
    {
        // The PRO and support checks run before the gate is taken, so they publish a refusal
        // without touching any existing session.
        if(mode!=GameRouteMode.Direct && !_hasProAccess()) return Publish(false,false,Lang.T("Маршрут MelbeVel Beta доступен только в PRO.","MelbeVel Route Beta is available in PRO only."),mode,game.DisplayName);
        if(!IsSupported(game)) return Publish(false,false,Lang.T("Выберите запущенную игру из списка MelbeVel.","Choose a running game from the MelbeVel list."),mode,game.DisplayName);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Tears down any earlier session first, so each evaluation starts from DIRECT with no
            // journal, pin or watch left over.
            await StopCoreAsync("new route evaluation",cancellationToken);
            var endpoints=_diagnostics.ResolveRouteEndpoints(game);
            if(endpoints.Count==0)
            {
                // With no endpoint yet the call still succeeds with DIRECT. For non-direct modes,
                // a watch polls for an endpoint and calls this method again once one appears.
                _snapshot=new GameRouteSnapshot{Mode=mode,GameName=game.DisplayName,Endpoints=Array.Empty<GameRouteEndpoint>(),SelectedRoute="DIRECT",Reason=Lang.T(game.DisplayName+" найдена. Ждём подтверждённый адрес игрового сервера; DIRECT остаётся активным.",game.DisplayName+" is detected. Waiting for a confirmed match endpoint; DIRECT remains active."),UpdatedUtc=DateTimeOffset.UtcNow};Raise();_log.Info("Route: DIRECT","Подтверждённый игровой адрес пока не найден.");if(mode!=GameRouteMode.Direct)StartEndpointWatch(game,mode);return new GameRouteResult(true,false,_snapshot.Reason);
            }
            // Only the first endpoint is probed and read for game metrics, while every distinct
            // address gets a route later.
            var endpoint=endpoints[0];_log.Info("Route: game endpoint detected",$"{game.GameId}; {endpoint.Address}:{endpoint.Port}; {endpoint.Source}");
            var direct=_diagnostics.ReadGameReportedRouteMetric(game,endpoint);
            if(mode==GameRouteMode.Direct){_snapshot=CreateSnapshot(mode,game,endpoints,direct,new RouteMetric(),false,"DIRECT",Lang.T("Выбран прямой маршрут.","Direct mode selected."));Raise();return new GameRouteResult(true,false,_snapshot.Reason);}
            // Elevation is checked only after endpoints are resolved, so this snapshot still
            // carries the game-reported direct metric. This is the only branch that sets the
            // elevation argument.
            if(!_admin.IsAdministrator){_snapshot=CreateSnapshot(mode,game,endpoints,direct,new RouteMetric(),false,"DIRECT",Lang.T("Для временных маршрутов /32 через relay нужны права администратора.","Relay requires administrator rights to add temporary /32 routes."));Raise();return new GameRouteResult(false,true,_snapshot.Reason);}
            // Trust is decided before anything is installed, so the Auto/RelayTest refusal below
            // leaves no route, pin or tunnel to undo.
            var trust=await NetworkDiagnosticsService.CheckProbeTrustAsync(cancellationToken);
            // In Auto and RelayTest an untrustworthy probe stops before any route or pin is made;
            // other non-direct modes go on and enable the relay unmeasured.
            if(!trust.Trustworthy)
            {
                _log.Warning("Route probes are not trustworthy",trust.Reason);
                if(mode==GameRouteMode.Auto||mode==GameRouteMode.RelayTest)
                {
                    var refusal=trust.Reason+Lang.T(" Relay не включён: без честного замера он с той же вероятностью ухудшит игру, а не улучшит. Отключите режим TUN у прокси или добавьте игру в его исключения — и запустите проверку снова."," The relay was not enabled: without an honest measurement it is as likely to hurt as to help. Turn off the proxy's TUN mode or add the game to its exclusions, then run the check again.");
                    _snapshot=CreateSnapshot(mode,game,endpoints,direct,new RouteMetric(),false,"DIRECT",refusal);Raise();return new GameRouteResult(true,false,refusal);
                }
            }
            // When trust fails the probe is not run; the metric carries only the trust reason, so
            // SelectRoute treats it as unmeasured.
            var directProbe=trust.Trustworthy?await ProbeAsync(endpoint.Address,cancellationToken):new RouteMetric{Method=trust.Reason};
            var vpnAdapter=NetworkDiagnosticsService.FindVpnAdapter();
            var relayHost=RelayProbeService.ReadRelayServerHost();
            var physicalGateway=NetworkDiagnosticsService.ResolvePhysicalGateway();
            var bypassPinned=false;
            // The pin sends traffic for the relay host over the physical gateway, so the tunnel
            // does not run nested inside an active VPN. It needs both values, and a failed pin is
            // logged but does not stop setup.
            if(relayHost is not null && physicalGateway is not null)
            {
                bypassPinned=_split.PinRelayHost(physicalGateway.Value.InterfaceIndex,physicalGateway.Value.GatewayAddress,relayHost);
                if(!bypassPinned)_log.Warning("Route relay-host bypass not pinned",vpnAdapter is not null
                    ?"VPN active ("+vpnAdapter.Name+"); relay may run nested inside it."
                    :"No VPN detected, but the pin still failed.");
            }
            var relay=new RelayProbeService(_log);
            var relayReady=await relay.EnsureTunnelAsync(endpoints.Select(x=>x.Address).Distinct().ToArray(),cancellationToken);
            // No journal exists yet, and StopCoreAsync above cleared any earlier one, so a pin
            // made above must be removed here by hand. VPN kill-switch advice is added to the
            // message only when a VPN adapter was found.
            if(!relayReady.Success){if(bypassPinned&&relayHost is not null)_split.RemoveRelayHostPin(physicalGateway!.Value.InterfaceIndex,relayHost);var tunnelMessage=vpnAdapter is not null?Lang.T(relayReady.Message+" Активен VPN ("+vpnAdapter.Name+") — если он блокирует трафик мимо своего туннеля (kill switch), добавьте WireGuard и AlveRex.exe в его исключения; выключать VPN не нужно.",relayReady.Message+" A VPN is active ("+vpnAdapter.Name+") — if it blocks traffic outside its own tunnel (a kill switch), add WireGuard and AlveRex.exe to its exclusions; you do not need to turn the VPN off."):relayReady.Message;_snapshot=CreateSnapshot(mode,game,endpoints,direct,new RouteMetric(),false,"DIRECT",tunnelMessage);Raise();return new GameRouteResult(false,false,tunnelMessage);}
            // The journal is saved before any route is added, so if the process dies during
            // installation, RecoverAfterCrashAsync can still remove routes, pin and tunnel. An
            // index of 0 and an empty host mean there is no pin to undo.
            _journal=new RouteJournal{ProcessId=game.ProcessId,ProcessName=game.ProcessName,InterfaceName=relayReady.InterfaceName,Gateway=relayReady.Gateway,Endpoints=endpoints.Select(x=>x.Address).Distinct().ToList(),BypassInterfaceIndex=bypassPinned?physicalGateway!.Value.InterfaceIndex:0,BypassRelayHost=bypassPinned?relayHost!:""};RouteJournalStore.Save(_journal);
            // Routes go to the deduplicated address list kept in the journal, which is the same
            // list that rollback later removes.
            var routeResult=await _split.AddAsync(relayReady.InterfaceName,relayReady.Gateway,_journal.Endpoints,cancellationToken);
            // From here on the journal exists, so failure paths roll back through StopCoreAsync
            // instead of by hand.
            if(!routeResult.Success){await StopCoreAsync("route install failed",cancellationToken);_snapshot=CreateSnapshot(mode,game,endpoints,direct,new RouteMetric(),false,"DIRECT",routeResult.Message);Raise();return new GameRouteResult(false,false,routeResult.Message);}
            // The handshake is checked after the routes are in place, and a failure restores
            // DIRECT before any measurement is reported.
            if(!await relay.IsHealthyAsync(relayReady.InterfaceName,cancellationToken)){await StopCoreAsync("handshake lost after route install",cancellationToken);var handshakeMessage=vpnAdapter is not null?Lang.T("Relay не подтвердил handshake; DIRECT восстановлен. Активен VPN ("+vpnAdapter.Name+") — проверьте, не блокирует ли он трафик мимо своего туннеля (kill switch); выключать VPN не нужно, достаточно исключения для WireGuard.","The relay did not confirm its handshake; DIRECT was restored. A VPN is active ("+vpnAdapter.Name+") — check whether it blocks traffic outside its own tunnel (a kill switch); you do not need to turn the VPN off, an exclusion for WireGuard is enough."):Lang.T("Relay не подтвердил handshake; DIRECT восстановлен.","Relay did not confirm its handshake; DIRECT was restored.");_snapshot=CreateSnapshot(mode,game,endpoints,direct,new RouteMetric(),false,"DIRECT",handshakeMessage);Raise();return new GameRouteResult(false,false,_snapshot.Reason);}
            // This is the same address and probe as directProbe, taken now that the endpoint
            // addresses are routed into the relay interface, so the two metrics compare the two
            // paths.
            var relayProbe=trust.Trustworthy?await ProbeAsync(endpoint.Address,cancellationToken):new RouteMetric{Method=trust.Reason};
            // comparable is false when either probe got no usable result; in that case the relay
            // can stay on without a measured win.
            var comparable=trust.Trustworthy&&directProbe.Available&&relayProbe.Available;
            var selected=SelectRoute(directProbe,relayProbe,true);
            // Only Auto and RelayTest drop a relay that lost a comparable measurement; other
            // non-direct modes keep it. Example: with direct at 45 ms, a relay at 43 ms misses the
            // 4 ms margin, so Auto tears the relay down.
            if(!selected.Equals("RELAY",StringComparison.Ordinal) && comparable && (mode==GameRouteMode.Auto||mode==GameRouteMode.RelayTest))
            {
                await StopCoreAsync("relay did not beat the direct path",cancellationToken);
                var routeMessage=Lang.T($"Relay проверен и не выбран: прямой путь {directProbe.AverageMs:0.0} мс против {relayProbe.AverageMs:0.0} мс через relay. Оставлен DIRECT.",$"Relay was measured and not selected: the direct path is {directProbe.AverageMs:0.0} ms versus {relayProbe.AverageMs:0.0} ms through the relay. DIRECT was kept.");
                _snapshot=CreateSnapshot(mode,game,endpoints,PreferMeasured(direct,directProbe),relayProbe,false,"DIRECT",routeMessage);Raise();
                _log.Info("Route: DIRECT confirmed by measurement","direct="+directProbe.Summary+"; relay="+relayProbe.Summary);
                return new GameRouteResult(true,false,routeMessage);
            }
            // RelayTest always tears down after measuring and only reports the numbers.
            if(mode==GameRouteMode.RelayTest)
            {
                await StopCoreAsync("relay test finished",cancellationToken);
                var routeMessage=comparable
                    ?Lang.T($"Проверка завершена: relay {relayProbe.AverageMs:0.0} мс против {directProbe.AverageMs:0.0} мс напрямую. Ничего не включено.",$"Test complete: relay {relayProbe.AverageMs:0.0} ms versus {directProbe.AverageMs:0.0} ms direct. Nothing was left enabled.")
                    :Lang.T("Проверка завершена: сервер игры не отвечает на пробные пакеты, сравнить пути не удалось. Ничего не включено.","Test complete: the game server does not answer probe packets, so the paths could not be compared. Nothing was left enabled.");
                _snapshot=CreateSnapshot(mode,game,endpoints,PreferMeasured(direct,directProbe),relayProbe,false,"DIRECT",routeMessage);Raise();
                return new GameRouteResult(true,false,routeMessage);
            }
            // Three outcomes: a measured win; a relay enabled without a trusted probe, which only
            // modes other than Auto and RelayTest can reach; or probes that got no reply.
            var message=comparable
                ?Lang.T($"Relay подтверждён замером: {relayProbe.AverageMs:0.0} мс против {directProbe.AverageMs:0.0} мс напрямую. Включён только для {endpoints.Count} адресов {game.DisplayName} и отключится при закрытии игры, ошибке или потере handshake.",$"Relay is confirmed by measurement: {relayProbe.AverageMs:0.0} ms versus {directProbe.AverageMs:0.0} ms direct. It covers only {endpoints.Count} {game.DisplayName} addresses and turns off when the game closes, on error, or if the handshake is lost.")
                :!trust.Trustworthy
                    ?Lang.T($"Relay включён вручную для {endpoints.Count} адресов {game.DisplayName}, но выигрыш не подтверждён: {trust.Reason} Если в игре вырастет пинг — выключите relay, он здесь не проверяется.",$"The relay was enabled manually for {endpoints.Count} {game.DisplayName} addresses, but the gain is not confirmed: {trust.Reason} If in-game ping goes up, turn the relay off — it cannot be verified here.")
                    :Lang.T($"Relay включён для {endpoints.Count} адресов {game.DisplayName}, но подтвердить выигрыш замером не удалось: сервер игры не отвечает на пробные пакеты. Он отключится при закрытии игры, ошибке или потере handshake.",$"Relay is enabled for {endpoints.Count} {game.DisplayName} addresses, but the gain could not be confirmed by measurement: the game server does not answer probe packets. It turns off when the game closes, on error, or if the handshake is lost.");
            // The snapshot shows the game-reported direct metric when one is available, but the
            // watch baseline below stays the probe, so live checks compare two ProbeAsync results.
            _snapshot=CreateSnapshot(mode,game,endpoints,PreferMeasured(direct,directProbe),relayProbe,true,"RELAY",message);Raise();
            StartWatch(game,directProbe,endpoint.Address,mode);_log.Success("Route selected",_snapshot.SelectedRoute+"; "+message);
            return new GameRouteResult(true,false,message);
        }
        catch(Exception ex){await StopCoreAsync("route error",CancellationToken.None);_log.Warning("Route error; DIRECT restored",ex.Message);return Publish(false,false,Lang.T("Ошибка Route; DIRECT восстановлен.","Route error; DIRECT restored."),mode,game.DisplayName);}
        finally{_gate.Release();}
    }
    /// <summary>
    /// This takes the gate, so a StopAsync from a watch loop waits for a running StartAsync. The
    /// new snapshot keeps only the mode.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken=default)
    { await _gate.WaitAsync(cancellationToken); try{await StopCoreAsync("user or game close",cancellationToken);_snapshot=new GameRouteSnapshot{Mode=_snapshot.Mode,Reason=Lang.T("DIRECT. Временные маршруты удалены.","DIRECT. Temporary routes were removed."),UpdatedUtc=DateTimeOffset.UtcNow};Raise();} finally{_gate.Release();} }
    /// <summary>
    /// Reads only the persisted journal and undoes routes, pin and tunnel in the same order as
    /// StopCoreAsync, without cancellation, then clears the journal and publishes DIRECT. With no
    /// journal it does nothing.
    /// </summary>
    public async Task RecoverAfterCrashAsync()
    {
        var saved=RouteJournalStore.Load();if(saved is null)return;
        _log.Warning("Route rollback recovery","An interrupted Route session was found.");
        await _split.RemoveAsync(saved.InterfaceName,saved.Endpoints,CancellationToken.None);
        if(saved.BypassInterfaceIndex>0&&saved.BypassRelayHost.Length>0)_split.RemoveRelayHostPin(saved.BypassInterfaceIndex,saved.BypassRelayHost);
        await new RelayProbeService(_log).StopTunnelAsync(saved.InterfaceName,CancellationToken.None);
        RouteJournalStore.Clear();_snapshot=new GameRouteSnapshot{Reason=Lang.T("Восстановлена незавершённая сессия Route; активен DIRECT.","Recovered a previous Route session; DIRECT is active.")};Raise();
    }
    /// <summary>
    /// Runs every 2 s until cancelled. Every 5th tick (~10 s) it restores the relay-host pin, every
    /// 30th tick (~60 s) in Auto it probes again, and every tick checks the game process, the
    /// handshake and new endpoints. Each fallback goes through StopAsync, which cancels this same
    /// loop.
    /// </summary>
    private void StartWatch(GameProcessCandidate game,RouteMetric directBaseline,string probeAddress,GameRouteMode mode)
    {
        // The previous source is cancelled but not disposed here. The loop captures its own watch,
        // so it keeps checking the right token after _watch is replaced.
        _watch?.Cancel();var watch=new CancellationTokenSource();_watch=watch;
        _ = Task.Run(async()=>{var relay=new RelayProbeService(_log);var strikes=0;var tick=0;try
        {
            while(!watch.IsCancellationRequested)
            {
                // Cancellation throws here, which ends the loop through the catch below.
                await Task.Delay(TimeSpan.FromSeconds(2),watch.Token);
                // Every ~10s, restore the relay-host bypass pin if it was lost.
                if(++tick%5==0 && _journal is not null && !string.IsNullOrEmpty(_journal.BypassRelayHost)
                    && !SplitTunnelManager.IsRelayHostPinned(_journal.BypassInterfaceIndex,_journal.BypassRelayHost))
                {
                    // The gateway is resolved again because the physical adapter may have changed
                    // since setup.
                    var fresh=NetworkDiagnosticsService.ResolvePhysicalGateway();
                    if(fresh is not null&&_split.PinRelayHost(fresh.Value.InterfaceIndex,fresh.Value.GatewayAddress,_journal.BypassRelayHost))
                    {
                        _log.Info("Route bypass restored","relay pinned again via "+fresh.Value.GatewayAddress);
                        // The physical interface can change after an adapter switch; keep rollback accurate.
                        if(fresh.Value.InterfaceIndex!=_journal.BypassInterfaceIndex){_journal.BypassInterfaceIndex=fresh.Value.InterfaceIndex;RouteJournalStore.Save(_journal);}
                    }
                }
                // directBaseline is the direct probe taken at start and is never measured again;
                // each live relay probe is compared against it. With no available baseline, no
                // live comparison runs.
                if(mode==GameRouteMode.Auto&&directBaseline.Available
                    &&tick%30==0)
                {
                    var live=await ProbeAsync(probeAddress,watch.Token);
                    // Two losing probes are needed. A winning probe resets the count, and an
                    // unanswered probe leaves it unchanged. Example: a loss at 60 s, no reply at
                    // 120 s and a loss at 180 s give strikes=2 and fall back.
                    if(live.Available&&SelectRoute(directBaseline,live,true)!="RELAY")
                    {
                        if(++strikes>=2)
                        {
                            _log.Warning("Route fallback: relay lost its advantage",
                                "direct="+directBaseline.Summary+"; relay="+live.Summary);
                            await StopAsync(CancellationToken.None);
                            return;
                        }
                    }
                    else if(live.Available)strikes=0;
                }
                var alive=IsAlive(game.ProcessId);
                // A closed game gets synthetic unhealthy telemetry, so no tunnel read happens.
                var tele=alive?await relay.ReadTelemetryAsync(_journal?.InterfaceName??"",watch.Token):
                    new RouteRuntimeTelemetry(false,null,0,0);
                if(!alive||!tele.Healthy)
                {
                    _log.Warning("Route fallback",!alive?"Game closed.":"Relay handshake failed.");
                    await StopAsync(CancellationToken.None);return;
                }
                // Endpoints are resolved again on every tick, so servers the game connects to
                // later are also sent through the relay.
                var confirmed=_diagnostics.ResolveRouteEndpoints(game);
                if(_journal is not null)
                {
                    // The journal is capped at 24 addresses. Example: with 22 stored and 5 new,
                    // Take(2) keeps only two.
                    var newEndpoints=confirmed.Where(item=>!_journal.Endpoints.Contains(item.Address,StringComparer.OrdinalIgnoreCase))
                        .Take(Math.Max(0,24-_journal.Endpoints.Count)).ToArray();
                    if(newEndpoints.Length>0)
                    {
                        _journal.Endpoints=_journal.Endpoints.Concat(newEndpoints.Select(item=>item.Address))
                            .Distinct(StringComparer.OrdinalIgnoreCase).Take(24).ToList();
                        // The journal is saved before the tunnel or routes change, so a crash
                        // mid-update still rolls back the new addresses.
                        RouteJournalStore.Save(_journal);
                        // The tunnel's allowed list gets the full set, while AddAsync gets only
                        // the new addresses; if either fails, the session ends.
                        if(!await relay.UpdateAllowedIpsAsync(_journal.InterfaceName,_journal.Gateway,_journal.Endpoints,watch.Token)
                            ||!(await _split.AddAsync(_journal.InterfaceName,_journal.Gateway,newEndpoints.Select(item=>item.Address).ToArray(),watch.Token)).Success)
                        {
                            _log.Warning("Route live update failed","DIRECT fallback was requested.");
                            await StopAsync(CancellationToken.None);return;
                        }
                        _log.Info("Route: live endpoints updated",$"{game.GameId}; +{newEndpoints.Length}; total={_journal.Endpoints.Count}");
                    }
                }
                // The displayed endpoints are the union of the snapshot list and this tick's
                // result, deduplicated by address and also capped at 24.
                PublishTracking(tele,_snapshot.Endpoints.Concat(confirmed)
                    .DistinctBy(item=>item.Address,StringComparer.OrdinalIgnoreCase).Take(24).ToArray());
            }
        }
        catch(OperationCanceledException){}catch(ObjectDisposedException){}catch(Exception ex){_log.Warning("Route watch stopped",ex.Message);}});
    }

    /// <summary>
    /// Polls every 5 s while the game runs. When the first endpoint appears, it calls StartAsync,
    /// which cancels this loop through StopCoreAsync, so the loop returns right after.
    /// </summary>
    private void StartEndpointWatch(GameProcessCandidate game,GameRouteMode mode)
    {
        _watch?.Cancel();var watch=new CancellationTokenSource();_watch=watch;
        _ = Task.Run(async()=>{try
        {
            // The loop also ends when the game exits, leaving DIRECT with nothing else done.
            while(!watch.IsCancellationRequested&&IsAlive(game.ProcessId))
            {
                await Task.Delay(TimeSpan.FromSeconds(5),watch.Token);
                if(_diagnostics.ResolveRouteEndpoints(game).Count>0)
                {
                    _log.Info("Route: endpoint became available",game.DisplayName);
                    await StartAsync(game,mode,CancellationToken.None);return;
                }
            }
        }
        catch(OperationCanceledException){}catch(ObjectDisposedException){}catch(Exception ex){_log.Warning("Route endpoint watch stopped",ex.Message);}});
    }
    /// <summary>
    /// Undoes routes, then the relay-host pin, then the tunnel, and clears the journal only after
    /// all three. When _journal is null it falls back to the stored journal; with no journal at
    /// all, it only stops the watch.
    /// </summary>
    private async Task StopCoreAsync(string reason,CancellationToken cancellationToken)
    {
        // Disposing here can make a running loop hit ObjectDisposedException, which both loops
        // catch and treat as a stop.
        _watch?.Cancel();_watch?.Dispose();_watch=null;
        var saved=_journal ?? RouteJournalStore.Load();if(saved is null)return;
        await _split.RemoveAsync(saved.InterfaceName,saved.Endpoints,cancellationToken);
        if(saved.BypassInterfaceIndex>0&&saved.BypassRelayHost.Length>0)_split.RemoveRelayHostPin(saved.BypassInterfaceIndex,saved.BypassRelayHost);
        await new RelayProbeService(_log).StopTunnelAsync(saved.InterfaceName,cancellationToken);
        RouteJournalStore.Clear();_journal=null;_log.Info("Route rollback",reason);
    }
    /// <summary>
    /// Any failure other than cancellation becomes a metric with only Method set, so a failed probe
    /// makes SelectRoute keep DIRECT instead of raising an exception.
    /// </summary>
    private async Task<RouteMetric> ProbeAsync(string address,CancellationToken cancellationToken)
    {
        try
        {
            var result=await _diagnostics.PingHostAsync(address,"route-probe",ProbePackets,ProbeTimeoutMs,cancellationToken);
            // AverageMs is null when no reply arrived, so an all-lost probe has no average and
            // fails every comparison in SelectRoute.
            return new RouteMetric
            {
                AverageMs=result.HasReplies?result.AverageMs:null,
                P95Ms=result.Percentile95Ms,
                JitterMs=result.JitterMs,
                LossPercent=result.PacketLossPercent,
                Samples=result.Received,
                Method=Lang.T("Проба пути до сервера игры, одинаковая для обоих маршрутов","Route probe to the game server, identical for both paths")
            };
        }
        catch(OperationCanceledException){throw;}
        catch(Exception ex){_log.Warning("Route probe failed",ex.Message);return new RouteMetric{Method=Lang.T("Проба пути не выполнена.","The route probe did not run.")};}
    }
    /// <summary>
    /// The game's own reported metric wins when it is available, and the probe is the fallback.
    /// </summary>
    private static RouteMetric PreferMeasured(RouteMetric gameReported,RouteMetric probe)
        => gameReported.Available ? gameReported : probe;
    /// <summary>
    /// The relay wins only if all of these hold: healthy is true; both metrics are available with
    /// P95 and jitter present; the relay average is at least 4 ms lower; and relay jitter and loss
    /// are no more than the direct values plus 0.01. P95 must exist but is not compared. A null
    /// average makes a comparison false. Example: a direct 45 ms needs a relay of at most 41 ms.
    /// </summary>
    public static string SelectRoute(RouteMetric direct,RouteMetric relay,bool healthy)
        => healthy && direct.Available && relay.Available
            && direct.P95Ms is not null && relay.P95Ms is not null
            && direct.JitterMs is not null && relay.JitterMs is not null
            && relay.AverageMs<=direct.AverageMs-4
            && relay.JitterMs<=direct.JitterMs+.01
            && relay.LossPercent<=direct.LossPercent+.01
            ? "RELAY" : "DIRECT";
    /// <summary>
    /// Returns the labels of failed checks; an empty list means every check passed.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var issues=new List<string>();
        var baseline=new RouteMetric{AverageMs=45,P95Ms=49,JitterMs=3,LossPercent=0,Samples=15};
        // 45 − 4 = 41, so a relay at 40.9 must pass the margin.
        if(SelectRoute(baseline,new RouteMetric{AverageMs=40.9,P95Ms=45,JitterMs=3,LossPercent=0,Samples=15},true)!="RELAY")issues.Add("4ms selection");
        // Jitter of 3.2 exceeds 3 + 0.01, even though the average is 5 ms better.
        if(SelectRoute(baseline,new RouteMetric{AverageMs=40,P95Ms=45,JitterMs=3.2,LossPercent=0,Samples=15},true)!="DIRECT")issues.Add("jitter guard");
        // A false healthy flag must override a clearly better relay.
        if(SelectRoute(baseline,new RouteMetric{AverageMs=38,P95Ms=42,JitterMs=1,LossPercent=0,Samples=15},false)!="DIRECT")issues.Add("handshake guard");
        // An unmeasured comparison is not "equal". The relay must not be confirmed
        // on the strength of a measurement that never happened.
        if(SelectRoute(baseline,new RouteMetric{Method="no reply"},true)!="DIRECT")issues.Add("unmeasured relay guard");
        // An unmeasured direct side must also block the relay, even at 20 ms.
        if(SelectRoute(new RouteMetric{Method="no reply"},new RouteMetric{AverageMs=20,P95Ms=24,JitterMs=1,LossPercent=0,Samples=15},true)!="DIRECT")issues.Add("unmeasured direct guard");
        // Loss of 1.5 exceeds 0 + 0.01, even with a 15 ms lower average.
        if(SelectRoute(baseline,new RouteMetric{AverageMs=30,P95Ms=34,JitterMs=2,LossPercent=1.5,Samples=15},true)!="DIRECT")issues.Add("loss guard");
        foreach(var id in new[]{"fortnite","cs2","dota2","roblox"})if(!IsSupportedGameId(id))issues.Add(id+" route support");
        if(IsSupportedGameId("unknown-game"))issues.Add("unknown route guard");
        // Checks from the diagnostics service are merged in with a prefix naming their area.
        issues.AddRange(NetworkDiagnosticsService.SelfCheckRouteEndpointParsing().Select(item=>"Route log: "+item));
        issues.AddRange(NetworkDiagnosticsService.SelfCheckPathAnalysis().Select(item=>"Route path: "+item));
        var relayHost=RelayProbeService.ReadRelayServerHost();
        // Runs only when a relay host is configured; the host must parse as a bare IP, so any port
        // must have been stripped.
        if(relayHost is not null&&!IPAddress.TryParse(relayHost,out _))issues.Add("relay host parse kept the port");
        // VPN/proxy adapter detection: VPN and proxy tunnel adapters count as tunnels;
        // physical adapters and system pseudo-interfaces do not.
        if(!NetworkDiagnosticsService.LooksLikeVpn("happ-tun","sing-tun Tunnel",NetworkInterfaceType.Unknown,100_000_000_000))issues.Add("sing-tun proxy not detected as tunnel");
        if(!NetworkDiagnosticsService.LooksLikeVpn("Radmin VPN","Famatech Radmin VPN Ethernet Adapter",NetworkInterfaceType.Ethernet,100_000_000))issues.Add("Radmin VPN not detected as tunnel");
        if(!NetworkDiagnosticsService.LooksLikeVpn("nekoray-tun","tun2socks adapter",NetworkInterfaceType.Ethernet,1_000_000_000))issues.Add("tun2socks proxy not detected as tunnel");
        if(NetworkDiagnosticsService.LooksLikeVpn("Ethernet","Realtek Gaming GbE Family Controller",NetworkInterfaceType.Ethernet,1_000_000_000))issues.Add("real NIC misdetected as tunnel");
        if(NetworkDiagnosticsService.LooksLikeVpn("Wi-Fi","Intel Wi-Fi 6 AX201 160MHz",NetworkInterfaceType.Wireless80211,1_200_000_000))issues.Add("real Wi-Fi misdetected as tunnel");
        if(NetworkDiagnosticsService.LooksLikeVpn("Teredo Tunneling Pseudo-Interface","Teredo Tunneling Pseudo-Interface",NetworkInterfaceType.Tunnel,100_000))issues.Add("Teredo misdetected as VPN");
        if(NetworkDiagnosticsService.LooksLikeVpn("isatap.{GUID}","Microsoft ISATAP Adapter",NetworkInterfaceType.Tunnel,100_000))issues.Add("ISATAP misdetected as VPN");
        if(NetworkDiagnosticsService.LooksLikeVpn("6TO4 Adapter","Microsoft 6to4 Adapter",NetworkInterfaceType.Tunnel,100_000))issues.Add("6to4 misdetected as VPN");
        if(NetworkDiagnosticsService.LooksLikeVpn("IPHTTPSInterface","Microsoft IP-HTTPS Platform Adapter",NetworkInterfaceType.Tunnel,100_000))issues.Add("IP-HTTPS misdetected as VPN");
        // These last two cases use NetworkInterfaceType.Tunnel just like the Teredo, ISATAP, 6to4
        // and IP-HTTPS cases, so detection cannot rest on interface type alone.
        if(!NetworkDiagnosticsService.LooksLikeVpn("VPN Connection","WAN Miniport (IKEv2)",NetworkInterfaceType.Tunnel,100_000_000))issues.Add("real tunnel adapter no longer detected as VPN");
        if(!NetworkDiagnosticsService.LooksLikeVpn("WireGuard Tunnel","WireGuard Tunnel",NetworkInterfaceType.Tunnel,100_000_000))issues.Add("WireGuard no longer detected as VPN");
        return issues;
    }
    /// <summary>
    /// A null id counts as unsupported, and matching is case-insensitive through the set's
    /// comparer.
    /// </summary>
    public static bool IsSupportedGameId(string? gameId)=>SupportedGameIds.Contains(gameId ?? string.Empty);
    /// <summary>
    /// A positive process id is also required, since the watch loops track the game by it.
    /// </summary>
    private static bool IsSupported(GameProcessCandidate game)=>game.ProcessId>0&&game.IsKnownGame&&IsSupportedGameId(game.GameId);
    /// <summary>
    /// Any lookup failure, such as an id that no longer exists, counts as not alive; the process
    /// handle is disposed either way.
    /// </summary>
    private static bool IsAlive(int id){try{using var p=System.Diagnostics.Process.GetProcessById(id);return !p.HasExited;}catch{return false;}}
    /// <summary>
    /// Publishes a bare snapshot with no endpoints or metrics; the refusals and the catch-all error
    /// path use it.
    /// </summary>
    private GameRouteResult Publish(bool success,bool elevation,string message,GameRouteMode mode,string gameName)
    {_snapshot=new GameRouteSnapshot{Mode=mode,GameName=gameName,Reason=message};Raise();return new GameRouteResult(success,elevation,message);}    private static GameRouteSnapshot CreateSnapshot(GameRouteMode mode,GameProcessCandidate game,IReadOnlyList<GameRouteEndpoint> endpoints,RouteMetric direct,RouteMetric relay,bool relayAvailable,string selected,string reason)
    => new GameRouteSnapshot{Mode=mode,GameName=game.DisplayName,Endpoints=endpoints,Direct=direct,Relay=relay,RelayAvailable=relayAvailable,SelectedRoute=selected,Active=selected=="RELAY",Reason=reason,
        SessionStartedUtc=selected=="RELAY"?DateTimeOffset.UtcNow:null,
        Phase=selected=="RELAY"?Lang.T("Проверяем handshake","Checking handshake"):Lang.T("DIRECT активен","DIRECT active"),
        UpdatedUtc=DateTimeOffset.UtcNow};
    /// <summary>
    /// Copies the decision fields from the current snapshot and refreshes only the endpoints,
    /// handshake time, byte counters and phase. SessionStartedUtc is kept, or set to now if it is
    /// missing.
    /// </summary>
    private void PublishTracking(RouteRuntimeTelemetry telemetry,IReadOnlyList<GameRouteEndpoint> endpoints)
    {
        var snap=_snapshot;
        _snapshot=new GameRouteSnapshot
        {
            Mode=snap.Mode,Active=snap.Active,RelayAvailable=snap.RelayAvailable,
            SelectedRoute=snap.SelectedRoute,Reason=snap.Reason,GameName=snap.GameName,
            Endpoints=endpoints,Direct=snap.Direct,Relay=snap.Relay,
            SessionStartedUtc=snap.SessionStartedUtc??DateTimeOffset.UtcNow,
            LastHandshakeUtc=telemetry.LastHandshakeUtc,
            ReceivedBytes=telemetry.ReceivedBytes,
            SentBytes=telemetry.SentBytes,
            Phase=Lang.T("Relay активен · маршрут контролируется","Relay active · route monitored"),
            UpdatedUtc=DateTimeOffset.UtcNow
        };
        Raise();
    }
    /// <summary>
    /// Handlers run on the caller's thread, which is a thread-pool thread when a watch loop raises
    /// the event.
    /// </summary>
    private void Raise()=>Changed?.Invoke(_snapshot);
}
