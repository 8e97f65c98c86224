/*
 * Holds two read-only lookup tables, one for optimization items and one for their groups. They map
 * stable string ids to English display text. Both are built once in the static initializer and
 * have no methods, so callers only read them. Both compare keys with
 * StringComparer.OrdinalIgnoreCase, so "perf_hags" and "PERF_HAGS" find the same entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveRex.Services;

/// <summary>
/// English translations for optimization items, keyed by the stable Windows action id.
/// </summary>
internal static class ProCatalogEnglish
{
    /// <summary>
    /// The constructed dictionary has unnamed tuple elements, but it is exposed as named (Name,
    /// Description). Tuple element names exist only at compile time, so the conversion is implicit
    /// and costs nothing. The initializer uses index assignment, not Add, so a repeated id would
    /// silently replace the earlier entry instead of throwing. Reading a missing id through the
    /// indexer throws KeyNotFoundException, while TryGetValue returns false. The id prefixes
    /// (perf_, clean_, privacy_, ui_, task_, service_, component_, legacy_, and so on) group the
    /// items, but the dictionary itself keeps no grouping.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Name, string Description)> Entries =
        new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
    {
        // presets
        ["perf_game_dvr_policy"] = ("Block Game DVR by policy", "Blocks Windows Game Recording and Broadcasting more firmly."),
        ["perf_hags"] = ("Hardware-accelerated GPU scheduling", "Requests HAGS. On some GPU and driver combinations it costs FPS and adds micro-stutter, so it is not in any preset — turn it on by hand and compare before and after."),
        ["perf_visual_fx"] = ("Visual effects: performance", "Reduces the animation load of the Windows shell."),
        ["perf_transparency_off"] = ("Disable transparency", "Removes Windows transparency and part of the compositing load."),
        ["perf_window_animations_off"] = ("Disable window animation", "Cuts interface latency when windows open and minimise."),
        ["perf_power_throttle_off"] = ("Global Power Throttling OFF", "Stops Windows trading background performance for power. On a laptop that is extra heat and lost turbo, so this one stays manual."),
        ["perf_mmcss_games_gpu"] = ("MMCSS Games: GPU Priority", "Raises the GPU priority of the Games profile."),
        ["perf_mmcss_games_io"] = ("MMCSS Games: High I/O", "Raises the SFIO priority of the multimedia game profile."),
        ["perf_gamebar_startup"] = ("No Game Bar prompt on game start", "Removes the Xbox Game Bar tip that pops up the first time a game runs."),
        ["perf_gamebar_nexus"] = ("Game Bar: do not capture the key", "Stops the game key being handled through Nexus Game Bar."),
        ["cpu_distribute_timers"] = ("Distribute timers across cores", "Spreads system timers over logical cores instead of one. It shows no measurable effect on frametime, so it is not part of any preset — enable it by hand and check it against Proof Engine."),
        ["gpu_disable_mpo"] = ("Disable Multi-Plane Overlay", "A flicker fix only. MPO is hardware composition: without it DWM assembles every windowed and borderless frame, GPU load rises and FPS drops. Not in any preset."),
        ["input_mouse_hover"] = ("Hover delay = 10 ms", "Speeds up tooltips and highlighting under the cursor."),
        ["input_keyboard_delay"] = ("Minimum key repeat delay", "KeyboardDelay = 0 — the shortest wait before a held key repeats."),
        ["input_keyboard_speed"] = ("Maximum key repeat rate", "KeyboardSpeed = 31 — the fastest repeat rate for a held key."),
        ["mem_paging_executive"] = ("Keep the kernel in RAM", "Stops kernel code and data being paged out. Useful from 16 GB; do not enable with less memory."),
        ["mem_clear_pagefile_off"] = ("Do not clear the page file at shutdown", "Speeds up shutdown. Windows already defaults to 0 — this restores it if policy changed it."),
        ["mem_prefetcher_off"] = ("Prefetcher OFF", "An NVMe-only experiment: the gain on SSDs is debatable and cold starts can get slower. Never part of a preset."),
        ["mem_superfetch_off"] = ("Superfetch OFF", "Disables memory pre-loading at the registry level. Microsoft does not recommend disabling it on ordinary Windows; left manual."),
        ["fs_last_access_off"] = ("Do not update last access time", "NTFS stops writing an access stamp on every file read — fewer small writes to disk."),
        ["fs_8dot3_off"] = ("Disable 8.3 names", "Stops short MS-DOS names being created for new files. Very old software may rely on them."),
        ["fs_ntfs_memory"] = ("NTFS: extended memory pool", "Raises the NTFS paged pool limit. Helps with large numbers of files, but hurts overall performance when RAM is tight, so it is manual only."),
        ["net_interface_latency"] = ("TCP latency: Nagle and delayed ACK off", "Turns off small-packet batching and the delayed acknowledgement timer on the active adapters. It is written to the specific interface key — the only place Windows actually reads it. Enable it only when Network Lab shows a problem on the local hop."),
        ["net_throttling_off"] = ("Remove Windows network throttling", "By default Windows caps non-multimedia traffic at roughly 10 packets per millisecond. Lifting the limit removes an artificial ceiling. It is not in the general presets: without a measured reason it is just a blanket registry tweak."),
        ["net_max_syn_retransmissions"] = ("Fewer TCP retransmissions", "Cuts retransmissions to three: a dropped connection is detected sooner instead of hanging. It does not affect frames, so it is not in the general presets."),
        ["net_do_background_30"] = ("Delivery Optimization: background ≤ 30%", "Caps Delivery Optimization background downloads at 30% of available bandwidth. A Microsoft-documented policy; useful when playing on a busy line."),
        ["net_do_cache_5"] = ("Delivery Optimization: 5% cache", "Caps the Delivery Optimization cache at five percent of the disk."),


        // cleanup
        ["clean_user_temp"] = ("User temporary files", "Deletes accessible files from %TEMP%."),
        ["clean_windows_temp"] = ("Windows Temp", "Deletes accessible system temporary files; files in use are skipped."),
        ["clean_dx_shader"] = ("DirectX Shader Cache", "A fix for a corrupted cache, not a speed-up: afterwards the game recompiles its shaders, so the first sessions stutter and run slower. Not in any preset."),
        ["clean_thumbnails"] = ("Thumbnail cache", "Deletes the Explorer thumbcache. Thumbnails are rebuilt automatically."),
        ["clean_crash_dumps"] = ("Crash dumps", "Deletes user crash dump files."),
        ["clean_wer"] = ("Windows Error Reporting cache", "Clears the local WER report queues."),
        ["clean_delivery"] = ("Delivery Optimization cache", "Asks Windows to clear the update delivery cache."),
        ["clean_windows_update"] = ("Windows Update cache", "Stops the update services, clears SoftwareDistribution\\Download and starts them again."),
        ["clean_gpu_shader_vendor"] = ("NVIDIA / AMD / Intel shader caches", "The same for the driver caches: it helps only when the cache is corrupted, and otherwise costs FPS on the first launches. Not in any preset."),
        ["clean_prefetch"] = ("Prefetch folder", "Removes accumulated .pf files. Until Windows rebuilds them, programs and games start more slowly, so this is not in any preset."),
        ["clean_icon_cache"] = ("Icon cache", "Deletes the Explorer iconcache. Icons rebuild automatically."),
        ["clean_font_cache"] = ("Font cache", "Stops the FontCache service, clears the cache and starts it again. Helps with corrupted font rendering."),
        ["clean_cbs_logs"] = ("CBS logs", "Deletes the Windows component servicing logs, which grow over time."),
        ["clean_inet_cache"] = ("INetCache", "Clears the system cache of downloaded shell web content."),

        // privacy
        ["privacy_ad_id"] = ("Advertising ID", "Disables the advertising identifier used by apps."),
        ["privacy_tailored"] = ("Tailored experiences", "Turns off personalised offers based on diagnostic data."),
        ["privacy_feedback"] = ("Feedback requests", "Removes the recurring Windows Feedback prompts."),
        ["privacy_consumer"] = ("Consumer Experience", "Disables consumer offers and automatic Windows recommendations."),
        ["privacy_tailored_policy"] = ("Tailored Experiences policy", "Blocks personalised offers more firmly."),
        ["privacy_activity_feed"] = ("Activity Feed", "Disables the system activity feed."),
        ["privacy_publish_activity"] = ("Activity publishing", "Stops Windows publishing user activity."),
        ["privacy_upload_activity"] = ("Activity sync", "Stops activity being uploaded to the cloud."),
        ["privacy_app_telemetry"] = ("Application Telemetry", "Disables Application Impact Telemetry through AppCompat policy."),
        ["privacy_wer"] = ("Windows Error Reporting", "Disables WER. Application diagnostic reports stop being sent."),
        ["privacy_delivery_opt"] = ("Delivery Optimization P2P", "Stops updates being shared peer-to-peer with other PCs."),
        ["privacy_feedback_policy"] = ("Feedback notifications", "Turns off system notifications asking for feedback."),
        ["privacy_diagnostic_min"] = ("Minimum diagnostics", "Requests the lowest permitted diagnostic data level. What is possible depends on the Windows edition."),
        ["privacy_copilot_off"] = ("Disable Windows Copilot", "The TurnOffWindowsCopilot policy keeps Copilot from returning after updates."),
        ["privacy_recall_machine"] = ("Disable Recall (machine)", "Blocks Windows Recall screenshot analysis by policy for the whole computer."),
        ["privacy_recall_user"] = ("Disable Recall (user)", "Repeats the Recall block for the current user."),
        ["privacy_search_suggestions"] = ("Web suggestions in search", "Removes Bing suggestions from Windows search: only local results remain."),
        ["privacy_start_suggestions"] = ("Start menu suggestions", "Turns off recommended content in Start."),
        ["privacy_soft_landing"] = ("Windows tips", "Removes Windows pop-up tips."),
        ["privacy_silent_apps"] = ("Silent app installation", "Stops Windows quietly installing recommended apps."),
        ["privacy_preinstalled_apps"] = ("Pre-installed suggestions", "Turns off suggested pre-installed apps during profile setup."),
        ["privacy_lockscreen_ads"] = ("Lock screen ads", "Removes Windows Spotlight promo overlays from the lock screen."),

        // customisation
        ["ui_widgets_off"] = ("Taskbar widgets", "Hides Widgets from the taskbar."),
        ["ui_taskview_off"] = ("Task View", "Hides the Task View button."),
        ["ui_search_off"] = ("Taskbar search", "Hides the search box; Windows Search itself is not removed."),
        ["ui_start_recommendations_off"] = ("Start menu recommendations", "Reduces Start recommendations where Windows supports the setting."),
        ["ui_recent_docs_off"] = ("Recent documents", "Stops Explorer tracking recently opened documents."),
        ["ui_recent_apps_off"] = ("Frequently used apps", "Stops the shell counting frequently launched apps."),
        ["ui_menu_delay"] = ("MenuShowDelay = 0", "Removes the delay before classic menus appear."),
        ["ui_file_extensions"] = ("Show file extensions", "Always shows .exe, .zip, .json and other extensions in Explorer."),
        ["ui_compact_explorer"] = ("Compact Explorer", "Reduces vertical spacing in Windows Explorer."),
        ["ui_taskbar_left"] = ("Taskbar on the left", "Moves Windows 11 taskbar buttons to the left edge."),
        ["ui_taskbar_animations_off"] = ("Taskbar animations OFF", "Turns off some taskbar animations. The change is fully captured for rollback."),
        ["ui_aero_shake_off"] = ("Disable Aero Shake", "Shaking a window no longer minimises everything else."),
        ["ui_lockscreen_off"] = ("Disable the lock screen", "Sign-in opens the password field directly, skipping the lock screen."),

        // tasks
        ["task_compat_appraiser"] = ("Microsoft Compatibility Appraiser", "Disables the compatibility/telemetry task. Windows Update may recreate it."),
        ["task_program_data"] = ("ProgramDataUpdater", "Disables the Application Experience ProgramDataUpdater task."),
        ["task_ceip_consolidator"] = ("CEIP Consolidator", "Disables the background CEIP task where present."),
        ["task_ceip_usb"] = ("USB CEIP", "Disables the USB Customer Experience Improvement task."),
        ["task_feedback_dmclient"] = ("Feedback DmClient", "Disables the Windows feedback task."),
        ["task_feedback_scenario"] = ("Feedback Scenario Download", "Disables downloading of feedback scenarios."),
        ["task_maps_update"] = ("Maps Update Task", "Disables background updates of offline maps."),
        ["task_wer_queue"] = ("WER Queue Reporting", "Disables background submission of the error report queue."),
        ["task_disk_diagnostic"] = ("Disk Diagnostic Data Collector", "Disables the background disk diagnostic collector. Left manual: disk diagnostics become less complete."),
        ["task_diskfootprint"] = ("DiskFootprint Diagnostics", "Disables the scheduled DiskFootprint space analysis task."),
        ["task_autochk_proxy"] = ("Autochk Proxy", "Disables the background Autochk Proxy task. Not part of any preset."),
        ["task_maps_toast"] = ("Maps Toast Task", "Disables offline maps notifications and background task if Windows Maps is unused."),
        ["task_winsat"] = ("WinSAT Maintenance", "Disables scheduled WinSAT; running the Windows performance assessment by hand still works."),
        ["task_startup_app"] = ("StartupAppTask", "Disables the background Application Experience startup analysis."),
        ["task_pca_patch"] = ("PcaPatchDbTask", "Disables updates to the Program Compatibility Assistant database."),
        ["task_power_efficiency"] = ("Power Efficiency Diagnostics", "Disables the scheduled energy efficiency analysis; the powercfg report can still be run by hand."),
        ["task_family_safety"] = ("Family Safety Monitor", "Disables family safety monitoring. Do not enable if you use parental controls."),
        ["task_cloud_experience"] = ("CloudExperienceHost CreateObjectTask", "Disables the background first-sign-in cloud experience task."),
        ["task_speech_model"] = ("SpeechModelDownloadTask", "Disables background speech model downloads when speech recognition is unused."),
        ["task_license_validation"] = ("Clip License Validation", "Disables scheduled Store app licence validation. May affect Microsoft Store apps."),
        ["task_proactive_scan"] = ("Chkdsk ProactiveScan", "Disables background proactive NTFS scanning. Disk diagnostics become less regular."),
        ["task_component_cleanup"] = ("StartComponentCleanup", "Disables automatic component store cleanup. WinSxS will grow faster."),
        ["task_scheduled_defrag"] = ("Scheduled drive optimization", "Disables the built-in defragmentation/TRIM schedule. On an SSD this is scheduled TRIM — not recommended, so the item stays manual."),

        // services
        ["service_diagtrack"] = ("Connected User Experiences (DiagTrack)", "Stops and disables the diagnostic tracking service."),
        ["service_maps"] = ("Downloaded Maps Manager", "Stops MapsBroker when offline maps are not needed."),
        ["service_sysmain"] = ("SysMain", "Manual experiment only: Microsoft's current guidance is to leave SysMain enabled on ordinary Windows. Kept for comparison with a mandatory rollback."),
        ["service_search"] = ("Windows Search", "Experimentally disables the indexer. Windows search quality drops."),
        ["service_xbox_auth"] = ("Xbox Live Auth Manager", "Disables Xbox auth. Do not use with Game Pass or Xbox titles."),
        ["service_xbox_save"] = ("Xbox Live Game Save", "Disables Xbox cloud game saves."),
        ["service_xbox_net"] = ("Xbox Live Networking", "Disables the Xbox networking service."),
        ["service_lmhosts"] = ("TCP/IP NetBIOS Helper", "Microsoft allows disabling this when legacy NetBIOS shares, file sharing and NetBT-dependent software are not needed."),
        ["service_tapi"] = ("Telephony (TapiSrv)", "Microsoft allows disabling this when TAPI/telephony and Routing and Remote Access are unused."),
        ["service_remote_registry"] = ("Remote Registry", "Disables remote registry access. Not needed on a home PC and usually already off."),
        ["service_fax"] = ("Fax", "Disables the fax service when no fax modem is used."),
        ["service_print_notify"] = ("Printer Extensions and Notifications", "Disables print extension notifications. Printing itself keeps working."),
        ["service_wmp_network"] = ("Windows Media Player Network Sharing", "Disables sharing the WMP library over the network."),
        ["service_retail_demo"] = ("Retail Demo", "Disables in-store demo mode. Unused on a home PC."),
        ["service_dmwappush"] = ("WAP Push Message Routing", "Disables routing of device management push messages."),
        ["service_diag_hub"] = ("Diagnostics Hub Collector", "Disables the Visual Studio diagnostics collector. Only needed when profiling from VS."),
        ["service_wersvc"] = ("Windows Error Reporting Service", "Stops the error reporting service. Crash diagnostics become less complete."),
        ["service_insider"] = ("Windows Insider Service", "Disables the Insider Program service. Do not enable if you are an Insider."),
        ["service_dps"] = ("Diagnostic Policy Service", "Disables DPS. Windows built-in troubleshooters stop working — experienced users only."),
        ["service_wdi_host"] = ("Diagnostic Service Host", "Disables the diagnostic service host. Breaks some troubleshooting wizards."),
        ["service_pca"] = ("Program Compatibility Assistant", "Disables the compatibility assistant. Old programs stop receiving automatic launch fixes."),

        // optional components
        ["component_vbs"] = ("Memory Integrity / VBS OFF", "Disables core isolation through the existing Extreme snapshot. Reduces security."),
        ["component_vmp"] = ("Virtual Machine Platform OFF", "Disables VMP. May break WSL 2, Docker and virtual machines."),
        ["component_hyperv"] = ("Hyper-V OFF", "Disables Hyper-V until restored. A restart is required."),
        ["component_wsl"] = ("WSL OFF", "Disables Windows Subsystem for Linux until restored."),
        ["component_sandbox"] = ("Windows Sandbox OFF", "Disables Windows Sandbox until restored."),

        // legacy components
        ["legacy_smb1"] = ("SMB 1.0 OFF", "Disables the obsolete SMB1 component when installed."),
        ["legacy_powershell2"] = ("PowerShell 2.0 OFF", "Disables the obsolete PowerShell 2.0 component when installed."),
        ["legacy_telnet"] = ("Telnet Client OFF", "Disables the obsolete Telnet Client when installed and unused."),
        ["legacy_tftp"] = ("TFTP Client OFF", "Disables the TFTP Client when it is not needed for old network hardware."),
        ["legacy_directplay"] = ("DirectPlay OFF", "Disables legacy DirectPlay. Old games may require it, so the item is never part of a preset.")
    };

    /// <summary>Translated group names, keyed by stable category id.</summary>
    public static readonly IReadOnlyDictionary<string, (string Name, string Text)> Categories =
        new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            // Category ids are a separate key space from item ids and do not always match an item
            // prefix. For example, "custom" pairs with ui_ items and "services" with service_
            // items, so a category cannot be found by cutting an item id at its first underscore.
            // The second tuple element is named Text here, not Description, and holds the short
            // subtitle for the group. Lookups are case-insensitive in the same way as Entries.
            ["base"] = ("Base", "Key game settings"),
            ["cpu"] = ("Processor", "Scheduler and time quanta"),
            ["gpu"] = ("Graphics", "MPO, TDR and frame output"),
            ["input"] = ("Input", "Mouse, keyboard, queues"),
            ["memory"] = ("Memory", "Kernel, prefetch, page file"),
            ["storage"] = ("Disk", "NTFS and the file system"),
            ["power"] = ("Power", "CPU, parking, EPP, PCIe"),
            ["network"] = ("Network adapters", "RSS, offload, latency"),
            ["cleanup"] = ("Cleanup", "Caches and temporary files"),
            ["privacy"] = ("Privacy", "Background collectors and tips"),
            ["custom"] = ("Customization", "The Windows interface"),
            ["tasks"] = ("Tasks", "Background schedulers"),
            ["services"] = ("Services", "Optional Windows background"),
            ["components"] = ("Components", "Virtualization and Xbox"),
            ["legacy"] = ("Legacy", "Old Windows components")
        };
}
