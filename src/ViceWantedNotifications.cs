using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

/// <summary>
/// Queues dispatch feed notices. It throttles them per type, lets higher priorities jump ahead, and
/// batches evidence traits into a single message.
/// </summary>
public class ViceWantedNotifications
{
    public enum Priority
    {
        Low,
        Normal,
        High,
        Critical
    }

    public static bool EnableGameplayNotifications = true;
    public static bool EnableWantedNotifications = true;
    public static bool EnableEvidenceNotifications = true;
    /// <summary>
    /// Cooldowns are in game milliseconds per notification id; any id not listed uses
    /// DefaultCooldownMs (2000 ms).
    /// </summary>
    private static readonly Dictionary<string, int> CooldownMsByType = new Dictionary<string, int>
    {
        { "PlateScan", 20000 },
        { "VisualLost", 8000 },
        { "PursuitResumed", 8000 },
        { "IdentityLost", 8000 },
        { "CCTVRecognized", 15000 },
        { "TrafficCamAlert", 15000 },
        { "DisguiseFailed", 6000 }
    };
    private const int DefaultCooldownMs = 2000;
    
    private class NotificationItem 
    { 
        public string Id; 
        public string Message; 
        public string Sender;
        public string Subject;
        public Priority Priority;
        public int QueuedAtGameTime;
    }
    
    private readonly List<NotificationItem> _queue = new List<NotificationItem>();
    private int _lastPostTime = 0;
    private int _activeNotificationHandle = 0;
    private string _activeNotificationType = string.Empty;
    private Priority _activeNotificationPriority = Priority.Low;
    private readonly Dictionary<string, int> _lastShownAtByType = new Dictionary<string, int>();

    // ============================================================
    // EVIDENCE COALESCING
    // When multiple evidence types are discovered within a short
    // window, combine them into a single compact notification.
    // ============================================================
    private readonly HashSet<string> _pendingEvidenceTraits = new HashSet<string>();
    private int _evidenceBufferExpiry = 0;
    private const int EVIDENCE_COALESCE_WINDOW_MS = 1400;

    // Buffers individual evidence traits for coalesced output. Once the window expires, they are composed into a single notification.
    public void QueueEvidenceTrait(string trait)
    {
        if (!EnableGameplayNotifications || !EnableEvidenceNotifications) return;
        if (string.IsNullOrEmpty(trait)) return;
        
        _pendingEvidenceTraits.Add(trait);
        // Each new trait pushes the expiry out again, so a steady run of traits less than 1400 ms
        // apart holds back the flush.
        _evidenceBufferExpiry = Game.GameTime + EVIDENCE_COALESCE_WINDOW_MS;
    }

    // Simplified signature that queues at normal priority.
    public void Show(string notifId, string message, string sender = "Vice Dispatch", string subject = "Notice")
    {
        Show(notifId, message, Priority.Normal, sender, subject);
    }

    // Enqueues a notification and performs active message replacement if a lower-priority notification is currently on screen.
    public void Show(string notifId, string message, Priority priority, string sender = "Vice Dispatch", string subject = "Notice")
    {
        if (!EnableGameplayNotifications) return;

        // Block wanted-related notification categories when wanted notifications are disabled
        if (notifId == "Escalate" || notifId == "CoolingDown" || notifId == "MaxResponse")
        {
            if (!EnableWantedNotifications) return;
        }

        // Notices raised while help text, the pause menu or an arrest is showing are dropped, not
        // deferred.
        if (Function.Call<bool>(Hash.IS_HELP_MESSAGE_ON_SCREEN) || 
            Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE) ||
            Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, Game.Player.Handle))
        {
            return;
        }

        // Rate-limit by notification TYPE (not by message identity) so tiny
        // message variations can't bypass the cooldown.
        if (priority < Priority.Critical && _lastShownAtByType.TryGetValue(notifId, out int lastShownAt))
        {
            int cooldownMs = CooldownMsByType.TryGetValue(notifId, out int customCd) ? customCd : DefaultCooldownMs;
            if (Game.GameTime - lastShownAt < cooldownMs) return;
        }

        // PRIORITY ANTI-FLOOD: if the on-screen notification is higher priority
        // than this one, and was posted recently, suppress this one entirely.
        if (priority == Priority.Low && _activeNotificationPriority > Priority.Low && Game.GameTime - _lastPostTime < 3000)
        {
            return;
        }
        
        // Additionally, suppress lower-priority queued items if queue contains
        // a higher priority one, to prevent a backlog of low-value noise.
        if (priority == Priority.Low)
        {
            for (int j = 0; j < _queue.Count; j++)
            {
                if (_queue[j].Priority > Priority.Low)
                {
                    return; // drop this low-priority item silently
                }
            }
        }

        // PRIORITY REPLACEMENT: if this new notification is higher priority
        // than the one currently shown/visible, clear the native feed
        // notification immediately so the high-priority one takes its place.
        if (priority > _activeNotificationPriority && _activeNotificationHandle != 0)
        {
            Function.Call(Hash.THEFEED_REMOVE_ITEM, _activeNotificationHandle);
            _activeNotificationHandle = 0;
        }

        var item = new NotificationItem 
        { 
            Id = notifId, 
            Message = message, 
            Sender = sender,
            Subject = subject,
            Priority = priority,
            QueuedAtGameTime = Game.GameTime
        };

        // Priority-ordered insert: higher priority items go to front of queue
        int insertIdx = _queue.Count;
        // Insert goes before the first strictly lower priority, so equal priorities stay first-in,
        // first-out.
        for (int i = 0; i < _queue.Count; i++)
        {
            if (_queue[i].Priority < priority)
            {
                insertIdx = i;
                break;
            }
        }
        _queue.Insert(insertIdx, item);

        // Keep queue bounded to avoid notification spam flood
        while (_queue.Count > 6)
        {
            _queue.RemoveAt(_queue.Count - 1);
        }
    }

    // Drains pending evidence discoveries from the coalescing buffer and queues them for system output on expiration.
    public void Process()
    {
        // Flush coalesced evidence buffer when expiry is reached
        if (_pendingEvidenceTraits.Count > 0 && Game.GameTime >= _evidenceBufferExpiry)
        {
            FlushCoalescedEvidence();
        }

        if (_queue.Count == 0) return;

        // Minimum delay between notification posts
        if (Game.GameTime - _lastPostTime >= 1300)
        {
            _lastPostTime = Game.GameTime;
            
            NotificationItem currentItem = _queue[0];
            _queue.RemoveAt(0);

            _activeNotificationType = currentItem.Id;
            _activeNotificationPriority = currentItem.Priority;
            // Cooldowns count from when a notice is actually posted, not from when it was queued.
            _lastShownAtByType[currentItem.Id] = Game.GameTime;

            Function.Call(Hash.BEGIN_TEXT_COMMAND_THEFEED_POST, "STRING");
            
            // Native message string is limited to ~99 characters per chunk; split longer strings
            string msg = currentItem.Message;
            // For example, a 250-character message goes out as chunks of 99, 99 and 52.
            for (int k = 0; k < msg.Length; k += 99)
            {
                int len = Math.Min(99, msg.Length - k);
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, msg.Substring(k, len));
            }
            
            _activeNotificationHandle = Function.Call<int>(Hash.END_TEXT_COMMAND_THEFEED_POST_MESSAGETEXT, 
                "CHAR_CALL911", 
                "CHAR_CALL911", 
                true, 
                0, 
                currentItem.Sender,
                currentItem.Subject);
            
            Function.Call(Hash.END_TEXT_COMMAND_THEFEED_POST_TICKER, false, true);
            ViceWantedDiagnostics.Log($"[NOTIFICATION] NotificationID={currentItem.Id} Priority={currentItem.Priority} Action=SHOW Message='{currentItem.Message}'", "INFO");
        }
    }

    private void FlushCoalescedEvidence()
    {
        // Snapshot and clear the buffer before composing
        List<string> traits = new List<string>(_pendingEvidenceTraits);
        _pendingEvidenceTraits.Clear();

        // Determine combined categories
        bool hasFace = traits.Contains("face");
        bool hasClothing = traits.Contains("clothing");
        bool hasVehicle = traits.Contains("vehicle");
        bool hasWeapon = traits.Contains("weapon");

        // Build natural list
        List<string> traitNames = new List<string>();
        // Face and clothing together are reported as "appearance". For example, face, clothing and
        // weapon give "Police identified your appearance and weapon."
        if (hasFace && hasClothing)
            traitNames.Add("appearance");
        else if (hasFace)
            traitNames.Add("face");
        else if (hasClothing)
            traitNames.Add("clothing");

        if (hasVehicle) traitNames.Add("vehicle");
        if (hasWeapon) traitNames.Add("weapon");

        if (traitNames.Count == 0) return;

        string traitList = JoinNatural(traitNames);
        // "Identified" is used when a face or vehicle is among the traits; clothing and weapon
        // alone give "have".
        string msg = (hasFace || hasVehicle)
            ? $"Police identified your {traitList}."
            : $"Police have your {traitList}.";

        // Queue as a single normal-priority notification
        Show("EvidenceCoalesced", msg, Priority.Normal, "Vice Dispatch", "Notice");
    }

    /// <summary>
    /// Needs at least one part; the caller returns early when the list is empty.
    /// </summary>
    private static string JoinNatural(List<string> parts)
    {
        if (parts.Count == 1) return parts[0];
        if (parts.Count == 2) return $"{parts[0]} and {parts[1]}";
        return string.Join(", ", parts.GetRange(0, parts.Count - 1)) + $" and {parts[parts.Count - 1]}";
    }

    /// <summary>
    /// Leaves the on-screen handle and last post time alone, so a posted notice can still be
    /// replaced and the 1300 ms gap still holds.
    /// </summary>
    public void Clear()
    {
        _queue.Clear();
        _pendingEvidenceTraits.Clear();
        _lastShownAtByType.Clear();
        _activeNotificationType = string.Empty;
        _activeNotificationPriority = Priority.Low;
    }
}
