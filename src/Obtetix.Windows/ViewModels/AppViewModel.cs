/*
 * Drives a WPF messaging client through one view model that logs in by QR code or restores a saved
 * session, loads chats, contacts, devices and call history from an HTTP API, and keeps a realtime
 * connection for end-to-end encrypted messages, receipts, typing and call signalling. Both login
 * routes end in EstablishSessionAsync, which binds the crypto engine, saves the session, loads
 * every list and only then connects the realtime client. The session, crypto engine and realtime
 * client fields are shared by almost every method, and a per-chat message cache merges server
 * pages, local decrypted history and live events. Most API work runs through GuardAsync, which
 * turns an HTTP 401 into SessionLostAsync, the teardown path back to the QR screen. Realtime
 * callbacks may arrive off the UI thread, so UI-bound updates go through Dispatch.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Obtetix.Windows;

/// <summary>
/// Exposes bindable state, derived visibility flags and commands for the QR screen, the main shell
/// and the call screen, and coordinates the API client, realtime client, crypto engine and call
/// manager behind them.
/// </summary>
public sealed class AppViewModel : ObservableObject
{
    /// <summary>
    /// Calls PollQrAsync every 1.5 s while a QR login is pending. It is started only when the
    /// server returned a poll secret, and stopped on approval, when a new QR is requested and on
    /// session loss.
    /// </summary>
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Hides the typing indicator 3 s after the last typing event, and each new event restarts the
    /// countdown.
    /// </summary>
    private readonly DispatcherTimer _typingHideTimer;
    private readonly SettingsStore _settings = new();
    private readonly SessionStore _sessionStore = new();
    private readonly CallManager _callManager;
    /// <summary>
    /// Kept as one instance for the whole run; the BaseUrl setter retargets it through SetBaseUrl
    /// rather than replacing it.
    /// </summary>
    private ApiClient _api;
    /// <summary>
    /// Null while logged out. Most loaders return early on null, so they are safe to call before
    /// login or after teardown.
    /// </summary>
    private SessionData? _session;
    private RealtimeClient? _realtime;
    /// <summary>
    /// The bound engine used for encryption, decryption and the outbox; set by
    /// InitializeCryptoAsync and cleared on every teardown path.
    /// </summary>
    private CryptoEngine? _crypto;
    /// <summary>
    /// Created for each QR attempt, and its public bundle is sent with QrStartAsync.
    /// InitializeCryptoAsync moves it into _crypto, so the keys the server received are the keys
    /// this device keeps.
    /// </summary>
    private CryptoEngine? _provisionalCrypto;
    /// <summary>
    /// Timer ticks keep firing while a poll awaits the network, so this flag drops any tick that
    /// arrives before the previous poll finishes.
    /// </summary>
    private bool _pollInFlight;
    /// <summary>
    /// Empty means no poll should run; PollQrAsync returns immediately on an empty or blank secret.
    /// </summary>
    private string _pollSecret = "";
    private string _baseUrl;
    /// <summary>
    /// Starts true so that neither the QR screen nor the shell is visible until BootstrapAsync has
    /// decided which one applies.
    /// </summary>
    private bool _isBootstrapping = true;
    private bool _isLoggedIn;
    private bool _isQrLoading;
    private ImageSource? _qrImage;
    private string _qrExpiresText = "";
    private string _statusMessage = "";
    private string _errorMessage = "";
    private string _userName = "";
    private string _userPhone = "";
    private string _currentSection = "chats";
    private ChatItem? _activeChat;
    private ContactItem? _selectedContact;
    private CallItem? _activeCall;
    private string _newContactName = "";
    private string _newContactPhone = "";
    private string _draftMessage = "";
    private bool _hasMoreMessages;
    private bool _isTypingVisible;
    /// <summary>
    /// Throttles typing notifications to one per second. MinValue makes the first keystroke send at
    /// once.
    /// </summary>
    private DateTimeOffset _lastTypingSentAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts Offline. Changes arrive from the realtime client's StateChanged event, and
    /// ResetAccountState forces Offline again.
    /// </summary>
    private ConnectionState _connectionState = ConnectionState.Offline;
    private CallStateSnapshot _callState = CallStateSnapshot.Idle;
    /// <summary>
    /// Per-chat message cache, kept sorted by MergeMessages; the Messages collection is only a view
    /// of the active chat's list rebuilt by RefreshActiveMessages.
    /// </summary>
    private readonly Dictionary<string, List<MessageItem>> _messagesByChat = [];
    /// <summary>
    /// Paging cursor per chat from the last server page; an empty value means there is no older
    /// page to request.
    /// </summary>
    private readonly Dictionary<string, string> _cursorByChat = [];

    public ObservableCollection<ChatItem> Chats { get; } = [];
    public ObservableCollection<MessageItem> Messages { get; } = [];
    public ObservableCollection<ContactItem> Contacts { get; } = [];
    public ObservableCollection<DeviceItem> Devices { get; } = [];
    public ObservableCollection<CallItem> Calls { get; } = [];

    /// <summary>
    /// Wires settings, the call manager, every command and both timers, then starts bootstrap
    /// without awaiting it.
    /// </summary>
    public AppViewModel()
    {
        // The saved URL is validated through NormalizeBaseUrl. On ArgumentException it falls back
        // to the normalized default and overwrites the stored value, so the next start does not
        // hit the same rejection.
        var savedBaseUrl = _settings.Get("baseUrl", ClientDefaults.ApiBaseUrl);
        try
        {
            _baseUrl = ApiClient.NormalizeBaseUrl(savedBaseUrl);
        }
        catch (ArgumentException)
        {
            // A crafted or stale local setting must not prevent startup or offer an insecure transport.
            _baseUrl = ApiClient.NormalizeBaseUrl(null);
            _settings.Set("baseUrl", _baseUrl);
        }

        // Only the four known section names are restored. A saved "devices" maps to "settings",
        // where the device list is shown, and any other value becomes "chats".
        var savedSection = _settings.Get("currentSection", "chats");
        _currentSection = savedSection is "chats" or "contacts" or "calls" or "settings"
            ? savedSection
            : savedSection == "devices" ? "settings" : "chats";
        // The call manager gets delegates instead of the API and realtime clients, so ICE config,
        // signal sending and history reloads always use the current session and connection.
        _api = new ApiClient(_baseUrl);
        // Fallback servers are supplied by the authenticated server response at call
        // time rather than baked into the WPF executable.
        _callManager = new CallManager(
            new SerializedCallMediaController(new NativeWebRtcCallMediaController()),
            LoadIceConfigForCallAsync,
            SendCallSignalAsync,
            LoadCallsAsync);
        // StateChanged can fire from a non-UI thread, so the snapshot is applied through Dispatch
        // before any bound property changes.
        _callManager.StateChanged += state => Dispatch(() =>
        {
            CallState = state;
            // Leave the chat/contact context visible outside the call screen. Bring the
            // dedicated call screen forward only when the signalling state starts one;
            // terminal results stay beside the rest of the application until dismissed.
            if (state.Phase is CallPhase.Outgoing
                or CallPhase.Connecting
                or CallPhase.Active)
            {
                CurrentSection = "calls";
            }
        });
        RefreshQrCommand = new RelayCommand(async _ => await StartQrAsync());
        ClearErrorCommand = new RelayCommand(_ => ErrorMessage = "");
        // A null parameter becomes "chats"; SetSectionAsync also maps any unknown name to "chats".
        SetSectionCommand = new RelayCommand(async parameter =>
            await SetSectionAsync(parameter?.ToString() ?? "chats"));
        SelectChatCommand = new RelayCommand(
            async parameter => await SelectChatAsync((ChatItem)parameter!),
            parameter => parameter is ChatItem);
        // The null-forgiving ActiveChat access relies on the can-execute check. The stored cursor
        // for the chat is passed, so each execution fetches the next older page.
        LoadMoreMessagesCommand = new RelayCommand(
            async _ => await LoadMessagesAsync(
                ActiveChat!.ChatId,
                _cursorByChat.GetValueOrDefault(ActiveChat.ChatId, "")),
            _ => ActiveChat is not null && HasMoreMessages);
        // No can-execute check is given, so the parameter is cast directly to ContactItem.
        SelectContactCommand = new RelayCommand(parameter => SelectedContact = (ContactItem)parameter!);
        AddContactCommand = new RelayCommand(
            async _ => await AddContactAsync(),
            _ => !string.IsNullOrWhiteSpace(NewContactName) && !string.IsNullOrWhiteSpace(NewContactPhone));
        StartChatCommand = new RelayCommand(
            async _ => await StartChatAsync(),
            _ => SelectedContact?.IsRegistered == true);
        SelectCallCommand = new RelayCommand(
            parameter => ActiveCall = (CallItem)parameter!,
            parameter => parameter is CallItem);
        StartAudioCallCommand = new RelayCommand(
            async _ => await StartAudioCallAsync(),
            _ => CanStartAudioCall);
        StartVideoCallCommand = new RelayCommand(
            async _ => await StartVideoCallAsync(),
            _ => CanStartVideoCall);
        AcceptCallCommand = new RelayCommand(
            async _ => await _callManager.AcceptAsync(),
            _ => CallState.IsIncoming);
        RejectCallCommand = new RelayCommand(
            async _ => await _callManager.RejectAsync(),
            _ => CallState.IsIncoming);
        CancelCallCommand = new RelayCommand(
            async _ => await _callManager.CancelAsync(),
            _ => CallState.IsOutgoing);
        HangupCallCommand = new RelayCommand(
            async _ => await _callManager.HangupAsync(),
            _ => CallState.CanHangup);
        // Muting is synchronous and flips the current snapshot's IsMuted. Every other call command
        // awaits the call manager.
        ToggleMuteCommand = new RelayCommand(
            _ => _callManager.SetMuted(!CallState.IsMuted),
            _ => CallState.CanControlAudio);
        ToggleVideoCommand = new RelayCommand(
            async _ => await _callManager.SetVideoEnabledAsync(!CallState.LocalVideoDesired),
            _ => CallState.CanControlVideo);
        DismissCallCommand = new RelayCommand(
            _ => _callManager.DismissResult(),
            _ => CallState.IsTerminal);
        LoadDevicesCommand = new RelayCommand(async _ => await LoadDevicesAsync());
        // Blank device ids are refused in both the can-execute check and RevokeDeviceAsync.
        RevokeDeviceCommand = new RelayCommand(
            async parameter => await RevokeDeviceAsync(parameter?.ToString() ?? ""),
            parameter => !string.IsNullOrWhiteSpace(parameter?.ToString()));
        SendMessageCommand = new RelayCommand(
            async _ => await SendMessageAsync(),
            _ => ActiveChat is not null && !string.IsNullOrWhiteSpace(DraftMessage));
        // Logout reuses the revocation teardown, so it clears the stored session, local crypto
        // state and account lists in the same way.
        LogoutCommand = new RelayCommand(async _ => await SessionLostAsync("Сессия очищена"));

        // The typing hide timer stops itself on its first tick, so the indicator hides once per
        // burst of typing events.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _pollTimer.Tick += async (_, _) => await PollQrAsync();
        _typingHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _typingHideTimer.Tick += (_, _) => { _typingHideTimer.Stop(); IsTypingVisible = false; };
        // Bootstrap runs fire-and-forget; RunGuardedAsync logs and shows any exception, because
        // nothing awaits this task.
        _ = RunGuardedAsync(BootstrapAsync, "bootstrap");
    }

    /// <summary>
    /// Edited URLs are normalized before use. Invalid input sets ErrorMessage and raises
    /// PropertyChanged without changing the field, so a bound text box reverts to the last valid
    /// value.
    /// </summary>
    public string BaseUrl
    {
        get => _baseUrl;
        set
        {
            string normalized;
            try
            {
                normalized = ApiClient.NormalizeBaseUrl(value);
            }
            catch (ArgumentException exception)
            {
                ErrorMessage = exception.Message;
                OnPropertyChanged();
                return;
            }

            // Only a normalized value that differs from the current one retargets the API client
            // and is persisted. Two spellings that normalize alike therefore change nothing.
            if (SetProperty(ref _baseUrl, normalized))
            {
                _api.SetBaseUrl(normalized);
                _settings.Set("baseUrl", normalized);
            }
        }
    }
    public bool IsBootstrapping
    {
        get => _isBootstrapping;
        // IsQrVisible and IsShellVisible both depend on this flag and on IsLoggedIn, so both are
        // re-announced.
        private set { if (SetProperty(ref _isBootstrapping, value)) { OnPropertyChanged(nameof(IsQrVisible)); OnPropertyChanged(nameof(IsShellVisible)); } }
    }
    public bool IsLoggedIn
    {
        get => _isLoggedIn;
        private set { if (SetProperty(ref _isLoggedIn, value)) { OnPropertyChanged(nameof(IsQrVisible)); OnPropertyChanged(nameof(IsShellVisible)); } }
    }
    /// <summary>
    /// These give three screens: bootstrapping shows neither, then a logged-out user sees QR and a
    /// logged-in user sees the shell.
    /// </summary>
    public bool IsQrVisible => !IsBootstrapping && !IsLoggedIn;
    public bool IsShellVisible => !IsBootstrapping && IsLoggedIn;
    public bool IsQrLoading { get => _isQrLoading; private set => SetProperty(ref _isQrLoading, value); }
    public ImageSource? QrImage { get => _qrImage; private set => SetProperty(ref _qrImage, value); }
    public string QrExpiresText { get => _qrExpiresText; private set => SetProperty(ref _qrExpiresText, value); }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
    public string UserName
    {
        get => _userName;
        private set { if (SetProperty(ref _userName, value)) OnPropertyChanged(nameof(UserInitials)); }
    }
    public string UserInitials => TextHelpers.Initials(UserName);
    public string UserPhone { get => _userPhone; private set => SetProperty(ref _userPhone, value); }
    public string CurrentSection
    {
        get => _currentSection;
        // Each section change is persisted, and all four section flags are re-announced, because
        // exactly one of them flips on and one flips off.
        private set { if (SetProperty(ref _currentSection, value)) { _settings.Set("currentSection", value); OnPropertyChanged(nameof(IsChatsSection)); OnPropertyChanged(nameof(IsContactsSection)); OnPropertyChanged(nameof(IsCallsSection)); OnPropertyChanged(nameof(IsSettingsSection)); } }
    }
    public bool IsChatsSection => CurrentSection == "chats";
    public bool IsContactsSection => CurrentSection == "contacts";
    public bool IsCallsSection => CurrentSection == "calls";
    public bool IsSettingsSection => CurrentSection == "settings";
    public bool HasChats => Chats.Count > 0;
    public bool HasContacts => Contacts.Count > 0;
    public bool HasDevices => Devices.Count > 0;
    public bool HasCalls => Calls.Count > 0;
    /// <summary>
    /// Moves the IsActive flag from the old chat item to the new one so the list highlights only
    /// the selected chat, and re-queries every command that depends on an active chat.
    /// </summary>
    public ChatItem? ActiveChat
    {
        get => _activeChat;
        private set
        {
            var old = _activeChat;
            if (SetProperty(ref _activeChat, value))
            {
                if (old is not null) old.IsActive = false;
                if (value is not null) value.IsActive = true;
                OnPropertyChanged(nameof(ActiveChatName));
                ((RelayCommand)LoadMoreMessagesCommand).RaiseCanExecuteChanged();
                ((RelayCommand)SendMessageCommand).RaiseCanExecuteChanged();
                ((RelayCommand)StartAudioCallCommand).RaiseCanExecuteChanged();
                ((RelayCommand)StartVideoCallCommand).RaiseCanExecuteChanged();
            }
        }
    }
    public string ActiveChatName => ActiveChat?.Name ?? "Выберите диалог";
    /// <summary>
    /// Same highlight hand-off as ActiveChat, using IsSelected, and it re-queries StartChatCommand
    /// because that command requires a registered selected contact.
    /// </summary>
    public ContactItem? SelectedContact
    {
        get => _selectedContact;
        private set
        {
            var old = _selectedContact;
            if (SetProperty(ref _selectedContact, value))
            {
                if (old is not null) old.IsSelected = false;
                if (value is not null) value.IsSelected = true;
                ((RelayCommand)StartChatCommand).RaiseCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// The call history and empty placeholders depend on both this and CallState, so they are
    /// re-announced here as well.
    /// </summary>
    public CallItem? ActiveCall
    {
        get => _activeCall;
        private set
        {
            if (SetProperty(ref _activeCall, value))
            {
                OnPropertyChanged(nameof(IsCallHistoryVisible));
                OnPropertyChanged(nameof(IsCallEmptyVisible));
            }
        }
    }
    public string NewContactName
    {
        get => _newContactName;
        set { if (SetProperty(ref _newContactName, value)) ((RelayCommand)AddContactCommand).RaiseCanExecuteChanged(); }
    }
    public string NewContactPhone
    {
        get => _newContactPhone;
        set { if (SetProperty(ref _newContactPhone, value)) ((RelayCommand)AddContactCommand).RaiseCanExecuteChanged(); }
    }
    public bool HasMoreMessages
    {
        get => _hasMoreMessages;
        private set { if (SetProperty(ref _hasMoreMessages, value)) ((RelayCommand)LoadMoreMessagesCommand).RaiseCanExecuteChanged(); }
    }
    public bool IsTypingVisible { get => _isTypingVisible; private set => SetProperty(ref _isTypingVisible, value); }
    /// <summary>
    /// Changes re-query SendMessageCommand and may send a typing notification without awaiting it.
    /// Example: keystrokes at 0.0 s, 0.4 s and 1.2 s send notifications at 0.0 s and 1.2 s only.
    /// Clearing the draft never sends, since blank text is skipped.
    /// </summary>
    public string DraftMessage
    {
        get => _draftMessage;
        set
        {
            if (!SetProperty(ref _draftMessage, value)) return;
            ((RelayCommand)SendMessageCommand).RaiseCanExecuteChanged();
            if (ActiveChat is not null && _realtime is not null && !string.IsNullOrWhiteSpace(value) &&
                DateTimeOffset.UtcNow - _lastTypingSentAt >= TimeSpan.FromSeconds(1))
            {
                _lastTypingSentAt = DateTimeOffset.UtcNow;
                _ = _realtime.TypingAsync(ActiveChat.ChatId);
            }
        }
    }
    /// <summary>
    /// Besides labels and call-start flags, it forwards connectivity to the call manager. Online
    /// reports signalling connected, Reconnecting, Offline and Revoked report it lost, and
    /// Connecting reports neither.
    /// </summary>
    public ConnectionState ConnectionState
    {
        get => _connectionState;
        private set
        {
            if (!SetProperty(ref _connectionState, value)) return;
            OnPropertyChanged(nameof(ConnectionLabel));
            OnPropertyChanged(nameof(CanStartAudioCall));
            OnPropertyChanged(nameof(CanStartVideoCall));
            if (value == ConnectionState.Online) _callManager.OnSignalingConnected();
            else if (value is ConnectionState.Reconnecting or ConnectionState.Offline or ConnectionState.Revoked)
                _callManager.OnSignalingLost();
            RaiseCallCommandStates();
        }
    }
    public string ConnectionLabel => ConnectionState switch
    {
        ConnectionState.Online => "В сети",
        ConnectionState.Connecting => "Подключение...",
        ConnectionState.Reconnecting => "Восстановление...",
        ConnectionState.Revoked => "Отключено",
        _ => "Нет соединения"
    };

    /// <summary>
    /// The snapshot is replaced as a whole, so every property derived from it is re-announced,
    /// along with every call command's can-execute state.
    /// </summary>
    public CallStateSnapshot CallState
    {
        get => _callState;
        private set
        {
            if (!SetProperty(ref _callState, value)) return;
            OnPropertyChanged(nameof(IsCallPanelVisible));
            OnPropertyChanged(nameof(IsCallHistoryVisible));
            OnPropertyChanged(nameof(IsCallEmptyVisible));
            OnPropertyChanged(nameof(IsIncomingCall));
            OnPropertyChanged(nameof(IsOutgoingCall));
            OnPropertyChanged(nameof(IsConnectingOrActiveCall));
            OnPropertyChanged(nameof(IsTerminalCall));
            OnPropertyChanged(nameof(IsLiveCall));
            OnPropertyChanged(nameof(CallPeerName));
            OnPropertyChanged(nameof(CallPeerInitials));
            OnPropertyChanged(nameof(CallStatusText));
            OnPropertyChanged(nameof(CallErrorText));
            OnPropertyChanged(nameof(MuteLabel));
            OnPropertyChanged(nameof(MuteIcon));
            OnPropertyChanged(nameof(VideoLabel));
            OnPropertyChanged(nameof(CallKindText));
            OnPropertyChanged(nameof(IsVideoCall));
            OnPropertyChanged(nameof(IsVideoStageVisible));
            OnPropertyChanged(nameof(IsRemoteVideoVisible));
            OnPropertyChanged(nameof(IsLocalVideoPreviewVisible));
            OnPropertyChanged(nameof(RemoteVideoSource));
            OnPropertyChanged(nameof(LocalVideoSource));
            OnPropertyChanged(nameof(IsVideoControlVisible));
            OnPropertyChanged(nameof(CanStartAudioCall));
            OnPropertyChanged(nameof(CanStartVideoCall));
            RaiseCallCommandStates();
        }
    }
    /// <summary>
    /// Starting a call needs an active chat, an online realtime connection and the call manager's
    /// own readiness. Video uses the same rule.
    /// </summary>
    public bool CanStartAudioCall => ActiveChat is not null && ConnectionState == ConnectionState.Online && _callManager.CanStart;
    public bool CanStartVideoCall => CanStartAudioCall;
    public bool IsCallPanelVisible => CallState.IsVisible;
    /// <summary>
    /// The history view and the empty placeholder are shown only while no call panel is visible,
    /// and at most one of the two shows at a time.
    /// </summary>
    public bool IsCallHistoryVisible => !CallState.IsVisible && ActiveCall is not null;
    public bool IsCallEmptyVisible => !CallState.IsVisible && ActiveCall is null;
    public bool IsIncomingCall => CallState.IsIncoming;
    public bool IsOutgoingCall => CallState.IsOutgoing;
    public bool IsConnectingOrActiveCall => CallState.IsConnectingOrActive;
    public bool IsTerminalCall => CallState.IsTerminal;
    public bool IsLiveCall => CallState.IsLive;
    public string CallPeerName => string.IsNullOrWhiteSpace(CallState.PeerName) ? "Собеседник" : CallState.PeerName;
    public string CallPeerInitials => CallState.Initials;
    public string CallKindText => CallState.IsVideoCall ? "Видеозвонок" : "Аудиозвонок";
    /// <summary>
    /// An active call shows its running duration, and every other phase shows the snapshot's status
    /// text.
    /// </summary>
    public string CallStatusText => CallState.Phase == CallPhase.Active
        ? CallState.DurationLabel
        : CallState.StatusText;
    public string CallErrorText => CallState.ErrorText ?? "";
    public string MuteLabel => CallState.IsMuted ? "Включить микрофон" : "Выключить микрофон";
    public string MuteIcon => CallState.IsMuted ? "\uE198" : "\uE720";
    public string VideoLabel => CallState.LocalVideoDesired ? "Выключить камеру" : "Включить камеру";
    public bool IsVideoCall => CallState.IsVideoCall;
    public bool IsVideoStageVisible => CallState.IsVisible && CallState.IsVideoCall;
    /// <summary>
    /// A video surface is shown only when a source exists and the snapshot also reports that stream
    /// as available.
    /// </summary>
    public bool IsRemoteVideoVisible => CallState.RemoteVideoSource is not null && CallState.RemoteVideoAvailable;
    public bool IsLocalVideoPreviewVisible => CallState.LocalVideoSource is not null && CallState.LocalVideoAvailable;
    public bool IsVideoControlVisible => CallState.IsConnectingOrActive && CallState.HasVideoControl;
    public ImageSource? RemoteVideoSource => CallState.RemoteVideoSource;
    public ImageSource? LocalVideoSource => CallState.LocalVideoSource;

    public ICommand RefreshQrCommand { get; }
    public ICommand ClearErrorCommand { get; }
    public ICommand SetSectionCommand { get; }
    public ICommand SelectChatCommand { get; }
    public ICommand LoadMoreMessagesCommand { get; }
    public ICommand SelectContactCommand { get; }
    public ICommand AddContactCommand { get; }
    public ICommand StartChatCommand { get; }
    public ICommand SelectCallCommand { get; }
    public ICommand StartAudioCallCommand { get; }
    public ICommand StartVideoCallCommand { get; }
    public ICommand AcceptCallCommand { get; }
    public ICommand RejectCallCommand { get; }
    public ICommand CancelCallCommand { get; }
    public ICommand HangupCallCommand { get; }
    public ICommand ToggleMuteCommand { get; }
    public ICommand ToggleVideoCommand { get; }
    public ICommand DismissCallCommand { get; }
    public ICommand LoadDevicesCommand { get; }
    public ICommand RevokeDeviceCommand { get; }
    public ICommand SendMessageCommand { get; }
    public ICommand LogoutCommand { get; }

    /// <summary>
    /// Without a saved session it goes straight to QR. With one, it asks the server for the user
    /// and the crypto device, so the device ids come from the server rather than the local file.
    /// </summary>
    private async Task BootstrapAsync()
    {
        IsBootstrapping = true;
        var saved = _sessionStore.Load();
        if (saved is null)
        {
            IsBootstrapping = false;
            await StartQrAsync();
            return;
        }

        try
        {
            StatusMessage = "Восстанавливаем сессию";
            var user = await _api.MeAsync(saved.Token);
            var device = await _api.CryptoDeviceAsync(saved.Token);
            await EstablishSessionAsync(new SessionData(
                saved.Token,
                user,
                device.DeviceId,
                device.SignalDeviceId,
                saved.E2EEReady));
        }
        catch (ApiException exception) when (exception.StatusCode == 401)
        {
            // Only a 401 discards the saved session. Other failures, such as a network error, keep
            // it, so the next launch tries the restore again.
            _sessionStore.Clear();
            IsBootstrapping = false;
            ErrorMessage = "Сессия недействительна. Подключите клиент заново.";
            await StartQrAsync();
        }
        catch (Exception exception)
        {
            IsBootstrapping = false;
            ErrorMessage = exception.Message;
            await StartQrAsync();
        }
    }

    /// <summary>
    /// Does nothing while logged in. It resets the poll state before awaiting anything, so ticks
    /// left over from a previous QR see an empty secret and return.
    /// </summary>
    private async Task StartQrAsync()
    {
        if (IsLoggedIn) return;
        _pollTimer.Stop();
        _pollInFlight = false;
        _pollSecret = "";
        IsQrLoading = true;
        QrImage = null;
        StatusMessage = "Генерируем QR-код";
        QrExpiresText = "";
        try
        {
            // A fresh provisional key set is made for every QR attempt, and its public bundle
            // travels with the QR start request. The same argument later carries the server's
            // OneTimePreKeyCount.
            _provisionalCrypto = CryptoEngine.Provisional();
            var bundle = await _provisionalCrypto.LocalBundleAsync(0);
            var response = await _api.QrStartAsync(bundle);
            _pollSecret = response.PollSecret;
            QrImage = QrCode.EncodeText(response.QrPayload, 4, 4);
            QrExpiresText = "Код действует до " + TextHelpers.ShortDateTime(TextHelpers.ParseDate(response.ExpiresAt));
            StatusMessage = "Ожидаем подтверждение на телефоне";
            // Polling starts only when the server issued a secret; without one the QR stays on
            // screen and nothing polls.
            if (!string.IsNullOrWhiteSpace(_pollSecret)) _pollTimer.Start();
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
            StatusMessage = "QR-код не создан";
        }
        finally { IsQrLoading = false; }
    }

    /// <summary>
    /// "pending" returns and leaves the timer running, and "expired" requests a new QR. "approved"
    /// with a token and user stops polling and opens the session, and any other status is ignored
    /// until the next tick.
    /// </summary>
    private async Task PollQrAsync()
    {
        if (_pollInFlight || string.IsNullOrWhiteSpace(_pollSecret)) return;
        _pollInFlight = true;
        try
        {
            var result = await _api.QrPollAsync(_pollSecret);
            if (result.Status == "pending") return;
            if (result.Status == "expired") { await StartQrAsync(); return; }
            if (result.Status == "approved" && result.Token is not null && result.User is not null)
            {
                // The timer is stopped before validation. If the E2EE fields are missing, the
                // throw lands in the catch below and polling stays stopped until the user
                // refreshes the QR.
                _pollTimer.Stop();
                if (string.IsNullOrWhiteSpace(result.DeviceId) || result.SignalDeviceId <= 0 || !result.E2EEReady)
                    throw new InvalidOperationException("Сервер не привязал E2EE-ключи Windows-устройства");
                await EstablishSessionAsync(new SessionData(
                    result.Token,
                    result.User,
                    result.DeviceId,
                    result.SignalDeviceId,
                    result.E2EEReady));
            }
        }
        catch (Exception exception) { ErrorMessage = exception.Message; }
        finally { _pollInFlight = false; }
    }

    /// <summary>
    /// The order matters: crypto is bound first, the session is saved only after that succeeds,
    /// lists are loaded, and realtime connects last. IsLoggedIn is set only once all of these have
    /// completed.
    /// </summary>
    private async Task EstablishSessionAsync(SessionData session)
    {
        try
        {
            _session = session;
            await InitializeCryptoAsync(session);
            // Only after Signal has accepted/published the device identity do we
            // persist a token that can survive an application restart.
            _sessionStore.Save(session with { E2EEReady = true });
            UserName = session.User.Name;
            UserPhone = session.User.Phone;
            StatusMessage = "Загружаем данные";
            // The loaders run through GuardAsync, which absorbs their errors. The catch below
            // therefore mainly sees failures from crypto setup, saving or the realtime connection.
            await LoadChatsAsync();
            await LoadContactsAsync();
            await LoadDevicesAsync();
            await LoadCallsAsync();
            await ConnectRealtimeAsync();
            IsLoggedIn = true;
            IsBootstrapping = false;
        }
        catch (Exception exception)
        {
            CrashLog.Write(exception, "establish-session");
            ErrorMessage = "Не удалось открыть Windows-сессию: " + exception.Message;
            // Failure discards the stored session and local keys and returns to the QR screen, so
            // a half-initialized identity is never reused.
            _sessionStore.Clear();
            _crypto?.Clear();
            _crypto = null;
            _provisionalCrypto = null;
            _session = null;
            IsLoggedIn = false;
            IsBootstrapping = false;
            await StartQrAsync();
        }
    }

    /// <summary>
    /// Picks one of three key sources: the provisional engine from this QR login, keys restored
    /// from disk, or a new provisional engine when restore fails and the session was not yet
    /// E2EE-ready. It then publishes the public bundle when needed.
    /// </summary>
    private async Task InitializeCryptoAsync(SessionData session)
    {
        if (string.IsNullOrWhiteSpace(session.DeviceId) || session.SignalDeviceId <= 0)
            throw new InvalidOperationException("Windows-сессия не содержит E2EE device identity");
        if (_provisionalCrypto is not null)
        {
            _crypto = _provisionalCrypto;
            _provisionalCrypto = null;
            await _crypto.BindAsync(session.DeviceId, session.User.Id, session.SignalDeviceId);
        }
        else
        {
            try
            {
                _crypto = CryptoEngine.Restore(session.DeviceId, session.User.Id, session.SignalDeviceId);
            }
            catch (InvalidOperationException)
            {
                // The manifest is created before the first approved server response.
                // Reusing a provisional identity here prevents a bind race from
                // regenerating two different local key sets.
                if (session.E2EEReady) throw;
                _crypto = CryptoEngine.Provisional();
                await _crypto.BindAsync(session.DeviceId, session.User.Id, session.SignalDeviceId);
            }
        }
        // The server treats registration as idempotent and never replaces an
        // identity. Republishing makes the first QR-login setup unambiguously
        // valid even if a prior request had to be retried.
        var deviceState = await _api.CryptoDeviceAsync(session.Token);
        // The bundle is built against the server's current one-time prekey count. A session that
        // is not yet E2EE-ready always publishes, while a ready one publishes only when new
        // one-time prekeys were generated.
        var publicBundle = await _crypto.LocalBundleAsync(deviceState.OneTimePreKeyCount);
        if (!session.E2EEReady || publicBundle.OneTimePreKeys.Length > 0)
            await _api.PublishCryptoBundleAsync(session.Token, publicBundle);
    }

    /// <summary>
    /// Any previous client is disposed first so events are not handled twice. Handlers are attached
    /// before Connect, so the first Connected event already flushes the outbox.
    /// </summary>
    private async Task ConnectRealtimeAsync()
    {
        if (_session is null) return;
        if (_realtime is not null) await _realtime.DisposeAsync();
        _realtime = new RealtimeClient(BaseUrl, _session.Token);
        // State changes are dispatched because the ConnectionState setter notifies the call
        // manager and re-queries commands bound to the UI.
        _realtime.StateChanged += state => Dispatch(() => ConnectionState = state);
        // Revocation runs the full session teardown on the UI thread, and any failure in it is
        // logged under its own context.
        _realtime.Revoked += () => Dispatch(() =>
            _ = RunGuardedAsync(() => SessionLostAsync("Это Windows-устройство отключено."), "session-revoked"));
        // Events are not dispatched here; OnRealtimeEventAsync dispatches its UI updates itself
        // and keeps crypto work off the dispatcher.
        _realtime.EventReceived += OnRealtimeEventAsync;
        _realtime.Connected += FlushOutboxAsync;
        _realtime.Connect();
    }

    /// <summary>
    /// Throws without a session, so the call manager fails the call instead of requesting ICE
    /// servers without a token.
    /// </summary>
    private Task<IceConfig> LoadIceConfigForCallAsync(CancellationToken cancellationToken)
    {
        if (_session is null) throw new InvalidOperationException("Нет активной Windows-сессии");
        return _api.IceServersAsync(_session.Token, cancellationToken);
    }

    /// <summary>
    /// Returns false when there is no realtime client, which the call manager receives as an unsent
    /// signal.
    /// </summary>
    private Task<bool> SendCallSignalAsync(CallSignal signal, CancellationToken cancellationToken) =>
        _realtime?.SendCallAsync(signal, cancellationToken) ?? Task.FromResult(false);

    /// <summary>
    /// Unknown names fall back to "chats". Entering contacts, calls or settings reloads that list,
    /// while chats reloads nothing.
    /// </summary>
    private async Task SetSectionAsync(string section)
    {
        CurrentSection = section is "contacts" or "calls" or "settings" ? section : "chats";
        if (CurrentSection == "contacts") await LoadContactsAsync();
        else if (CurrentSection == "calls") await LoadCallsAsync();
        else if (CurrentSection == "settings") await LoadDevicesAsync();
    }

    /// <summary>
    /// Rebuilds the chat list and then reselects a chat, which also reloads its messages. The
    /// preview text is a placeholder because the server holds only ciphertext; UpsertMessage later
    /// fills in decrypted text.
    /// </summary>
    private async Task LoadChatsAsync()
    {
        if (_session is null) return;
        await GuardAsync(async () =>
        {
            // Preserve the dialog selected before a refresh; otherwise a newly
            // arrived unrelated message can abruptly move the user to a different
            // conversation while they are still reading the current one.
            var previous = ActiveChat?.ChatId ?? _settings.Get("activeChat", "");
            var chats = await _api.ChatsAsync(_session.Token);
            Chats.Clear();
            foreach (var chat in chats)
            {
                Chats.Add(new ChatItem
                {
                    ChatId = chat.ChatId,
                    OtherUserId = chat.OtherUser.Id,
                    Name = chat.OtherUser.Name,
                    LastText = chat.LastMessage is null ? "Нет сообщений" : "🔒 Зашифрованное сообщение",
                    LastTime = TextHelpers.ShortDateTime(TextHelpers.ParseDate(chat.LastMessage?.CreatedAt)),
                    LastActivity = TextHelpers.ParseDate(chat.LastMessage?.CreatedAt)
                });
            }
            OnPropertyChanged(nameof(HasChats));
            // If the previous chat is gone, the first chat is selected. An empty list selects
            // nothing.
            var selected = Chats.FirstOrDefault(c => c.ChatId == previous) ?? Chats.FirstOrDefault();
            if (selected is not null) await SelectChatAsync(selected);
        });
    }

    /// <summary>
    /// The visible list and paging flag are cleared before the load, so the old chat's messages
    /// never show under the new chat's name. An empty cursor requests the newest page.
    /// </summary>
    private async Task SelectChatAsync(ChatItem chat)
    {
        ActiveChat = chat;
        _settings.Set("activeChat", chat.ChatId);
        IsTypingVisible = false;
        Messages.Clear();
        HasMoreMessages = false;
        await LoadMessagesAsync(chat.ChatId, "");
    }

    /// <summary>
    /// Loads one server page and merges it into the chat's cache. A first page (empty cursor), or a
    /// chat with no cache yet, rebuilds the cache from local decrypted history before merging.
    /// </summary>
    private async Task LoadMessagesAsync(string chatId, string cursor)
    {
        if (_session is null || string.IsNullOrWhiteSpace(chatId)) return;
        await GuardAsync(async () =>
        {
            var page = await _api.MessagesAsync(_session.Token, chatId, cursor);
            // Server queries are newest-first to support paging; views and history
            // are always chronological. Duplicate inserts are harmless and let a
            // sender receive its authoritative server copy after local preview.
            var loaded = Enumerable.Reverse(page.Messages).Select(m => MessageFromServer(m)).ToList();
            // Example: local history holds ClientMsgId X with text "hi". The server page holds Id
            // 42 with ClientMsgId X, so the merged item becomes Id 42 with text "hi", and the
            // status is the stronger of the two.
            if (!_messagesByChat.TryGetValue(chatId, out var target) || string.IsNullOrWhiteSpace(cursor))
                _messagesByChat[chatId] = target = _crypto?.History(chatId).Select(MessageFromCrypto).ToList() ?? [];
            MergeMessages(target, loaded);
            _cursorByChat[chatId] = page.NextCursor ?? "";
            // The visible list is updated only if this chat is still active, because the user can
            // switch chats while the request awaits.
            if (ActiveChat?.ChatId == chatId)
            {
                RefreshActiveMessages();
                HasMoreMessages = !string.IsNullOrWhiteSpace(_cursorByChat.GetValueOrDefault(chatId, ""));
            }
        });
    }

    /// <summary>
    /// Registered contacts come first, then contacts sorted by name ignoring case in the current
    /// culture. The selection is kept by phone number, or falls back to the first contact.
    /// </summary>
    private async Task LoadContactsAsync()
    {
        if (_session is null) return;
        await GuardAsync(async () =>
        {
            var selectedPhone = SelectedContact?.Phone;
            var contacts = await _api.ContactsAsync(_session.Token);
            Contacts.Clear();
            foreach (var contact in contacts.OrderByDescending(c => c.IsRegistered).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
                Contacts.Add(new ContactItem { Phone = contact.Phone, Name = contact.Name, IsRegistered = contact.IsRegistered, UserId = contact.UserId });
            SelectedContact = Contacts.FirstOrDefault(contact => contact.Phone == selectedPhone) ?? Contacts.FirstOrDefault();
            OnPropertyChanged(nameof(HasContacts));
        });
    }

    /// <summary>
    /// Both fields are trimmed and must be non-empty. The inputs are cleared only after the server
    /// accepted the contact, so a failed sync leaves them for another try.
    /// </summary>
    private async Task AddContactAsync()
    {
        if (_session is null) return;
        var phone = NewContactPhone.Trim();
        var name = NewContactName.Trim();
        if (phone.Length == 0 || name.Length == 0) return;
        await GuardAsync(async () =>
        {
            await _api.SyncContactAsync(_session.Token, phone, name);
            NewContactName = "";
            NewContactPhone = "";
            await LoadContactsAsync();
        });
    }

    /// <summary>
    /// Creates or opens the chat on the server, switches to the chats section and reloads the list,
    /// then selects the returned chat if it appears there.
    /// </summary>
    private async Task StartChatAsync()
    {
        if (_session is null || SelectedContact?.UserId is null) return;
        await GuardAsync(async () =>
        {
            var chatId = await _api.CreateChatAsync(_session.Token, SelectedContact.UserId);
            CurrentSection = "chats";
            await LoadChatsAsync();
            var chat = Chats.FirstOrDefault(c => c.ChatId == chatId);
            if (chat is not null) await SelectChatAsync(chat);
        });
    }

    /// <summary>
    /// Fetches the chat's device directory without reserving anything, lets the engine approve it,
    /// then reserves one-time prekeys only for devices that still need a session.
    /// </summary>
    private async Task<IReadOnlyList<RemotePublicBundle>> LoadEncryptionBundlesAsync(string chatId)
    {
        if (_session is null || _crypto is null)
            throw new InvalidOperationException("E2EE Windows-устройства недоступно");
        var directory = await _api.CryptoBundlesAsync(_session.Token, chatId, []);
        await _crypto.ApproveDirectoryAsync(chatId, directory);

        // Reserve one server-issued one-time prekey for every missing stable
        // recipient session. Reusing an in-memory provisional bundle after a
        // server BundleConsumed response would advertise a reserved prekey and
        // make the first encrypted message ambiguous at the recipient.
        var missing = directory
            .Where(_crypto.NeedsPreKey)
            .Select(bundle => bundle.DeviceId)
            .ToHashSet(StringComparer.Ordinal);
        if (missing.Count == 0) return directory;

        var reserved = await _api.CryptoBundlesAsync(_session.Token, chatId, missing);
        // ToDictionary throws if the reservation reply repeats a device id, and that exception
        // reaches the caller's error handling.
        var byDevice = reserved.ToDictionary(bundle => bundle.DeviceId, StringComparer.Ordinal);
        // Mixed fresh/cached values are valid; only the selected missing devices
        // above must have arrived through the one-time-prekey reservation call.
        return directory.Select(bundle => byDevice.GetValueOrDefault(bundle.DeviceId) ?? bundle).ToList();
    }

    /// <summary>
    /// Validates, encrypts for every recipient device and stores the record locally before the
    /// realtime send. Text over 16,000 characters is refused and the draft is left as it was.
    /// </summary>
    private async Task SendMessageAsync()
    {
        if (_session is null || _crypto is null || ActiveChat is null) return;
        var text = DraftMessage.Trim();
        if (text.Length == 0) return;
        if (text.Length > 16_000) { ErrorMessage = "Сообщение слишком длинное"; return; }
        // The draft is cleared before the network work, so the user can keep typing while
        // encryption and the send run.
        DraftMessage = "";
        var queued = false;
        await GuardAsync(async () =>
        {
            var chatId = ActiveChat.ChatId;
            var bundles = await LoadEncryptionBundlesAsync(chatId);
            var clientMsgId = Guid.NewGuid().ToString();
            var record = await _crypto.EncryptMessageAsync(chatId, clientMsgId, text, bundles);
            // Once an encrypted record exists the message counts as queued; FlushOutboxAsync
            // resends pending records on every reconnect, so a failed send here only shows a
            // notice.
            queued = true;
            UpsertMessage(MessageFromCrypto(record));
            if (_realtime is null || !await _realtime.SendE2EEMessageAsync(
                    chatId, clientMsgId, record.PendingEnvelopes))
                ErrorMessage = "Соединение восстанавливается. Сообщение осталось в защищённой очереди.";
        });
        // Text that never reached the encrypted outbox goes back to the draft, unless the session was lost.
        if (!queued && _session is not null) DraftMessage = DraftMessage.Length == 0 ? text : text + " " + DraftMessage;
    }

    // Rebuild only an outbox record that is still a genuine reply to its failed
    // recipient-device set. The text and clientMsgId are preserved; the
    // authenticated device list establishes any new Double Ratchet sessions.
    private async Task RetryMessageAsync(string chatId, string clientMsgId)
    {
        // Only records still lacking a server Id are rebuilt. The text, clientMsgId and original
        // CreatedAt are kept, so the message keeps its place in the timeline.
        if (_crypto is null || _realtime is null) return;
        var current = _crypto.FindByClientId(clientMsgId);
        if (current is null || current.Id is not null) return;
        var bundles = await LoadEncryptionBundlesAsync(chatId);
        var replacement = await _crypto.EncryptMessageAsync(
            chatId, clientMsgId, current.Text, bundles, current.CreatedAt);
        // This runs from a realtime callback, so the UI update is dispatched. A false send result
        // throws, and OnRealtimeEventAsync shows that as an error.
        Dispatch(() => UpsertMessage(MessageFromCrypto(replacement)));
        if (!await _realtime.SendE2EEMessageAsync(chatId, clientMsgId, replacement.PendingEnvelopes))
            throw new InvalidOperationException("Повторная E2EE-отправка осталась в очереди");
    }

    private Task StartAudioCallAsync() => StartCallAsync(CallMediaType.Audio);
    private Task StartVideoCallAsync() => StartCallAsync(CallMediaType.Video);

    /// <summary>
    /// The online check repeats the command's can-execute rule so a stale binding still cannot
    /// start a call offline. A false result from the call manager is shown as an error.
    /// </summary>
    private async Task StartCallAsync(CallMediaType mediaType)
    {
        if (ActiveChat is null) return;
        if (ConnectionState != ConnectionState.Online)
        {
            ErrorMessage = "Для звонка нужно соединение с сервером";
            return;
        }
        await GuardAsync(async () =>
        {
            if (!await _callManager.StartCallAsync(
                    ActiveChat.ChatId,
                    ActiveChat.OtherUserId,
                    ActiveChat.Name,
                    mediaType))
            {
                ErrorMessage = "Звонок сейчас недоступен";
            }
        });
    }

    /// <summary>
    /// Runs on every Connected event and sends each pending outgoing record with its stored
    /// envelopes. Records without a ClientMsgId are skipped, and send results are not checked here.
    /// </summary>
    private async Task FlushOutboxAsync()
    {
        if (_crypto is null || _realtime is null) return;
        foreach (var record in _crypto.PendingOutgoing())
            if (record.ClientMsgId is not null)
                await _realtime.SendE2EEMessageAsync(record.ChatId, record.ClientMsgId, record.PendingEnvelopes);
    }

    /// <summary>
    /// Replaces the device list with the server's list, including the Current flag that marks this
    /// device.
    /// </summary>
    private async Task LoadDevicesAsync()
    {
        if (_session is null) return;
        await GuardAsync(async () =>
        {
            var devices = await _api.DevicesAsync(_session.Token);
            Devices.Clear();
            foreach (var device in devices)
                Devices.Add(new DeviceItem { Id = device.Id, Platform = device.Platform, Label = device.Label, LastSeenAt = TextHelpers.ParseDate(device.LastSeenAt), Current = device.Current });
            OnPropertyChanged(nameof(HasDevices));
        });
    }

    /// <summary>
    /// Also passed to the call manager as its history reload callback. The selected call is kept by
    /// id, and blank peer names and media types get defaults.
    /// </summary>
    private async Task LoadCallsAsync()
    {
        if (_session is null) return;
        await GuardAsync(async () =>
        {
            var selectedCallId = ActiveCall?.Id;
            var calls = await _api.CallsAsync(_session.Token);
            Calls.Clear();
            foreach (var call in calls)
            {
                Calls.Add(new CallItem
                {
                    Id = call.CallId,
                    OtherUserId = call.OtherUser.Id,
                    Name = string.IsNullOrWhiteSpace(call.OtherUser.Name)
                        ? "Собеседник"
                        : call.OtherUser.Name,
                    MediaType = string.IsNullOrWhiteSpace(call.MediaType) ? "audio" : call.MediaType,
                    Direction = call.Direction,
                    Status = call.Status,
                    CreatedAt = TextHelpers.ParseDate(call.CreatedAt),
                    DurationSeconds = call.DurationSeconds
                });
            }
            ActiveCall = Calls.FirstOrDefault(call => call.Id == selectedCallId) ?? Calls.FirstOrDefault();
            OnPropertyChanged(nameof(HasCalls));
        });
    }

    /// <summary>
    /// Revokes on the server and then reloads the device list. A 401 from revoking this device
    /// itself leads through GuardAsync to the session teardown.
    /// </summary>
    private async Task RevokeDeviceAsync(string id)
    {
        if (_session is null || string.IsNullOrWhiteSpace(id)) return;
        await GuardAsync(async () =>
        {
            await _api.RevokeDeviceAsync(_session.Token, id);
            await LoadDevicesAsync();
        });
    }

    /// <summary>
    /// Call events go only to the call manager. Other events are routed by Type, unknown types are
    /// ignored, and every exception is caught and shown, so none reaches the realtime client's
    /// event loop.
    /// </summary>
    private async Task OnRealtimeEventAsync(RealtimeEvent realtimeEvent)
    {
        try
        {
            if (realtimeEvent.Call is not null)
            {
                await _callManager.OnEventAsync(realtimeEvent.Call);
                return;
            }
            switch (realtimeEvent.Type)
            {
                case "message.e2ee": await HandleEncryptedMessageAsync(realtimeEvent); break;
                case "receipt": HandleReceipt(realtimeEvent); break;
                case "typing":
                    Dispatch(() =>
                    {
                        // Typing is shown only for the active chat, and never for events carrying
                        // the signed-in user's own id.
                        if (realtimeEvent.ChatId == ActiveChat?.ChatId && realtimeEvent.UserId != _session?.User.Id)
                        {
                            IsTypingVisible = true;
                            // Stopping before starting restarts the full 3 s interval on each
                            // typing event.
                            _typingHideTimer.Stop();
                            _typingHideTimer.Start();
                        }
                    });
                    break;
                case "error":
                    // A stale recipient device makes the server reject the whole
                    // submission atomically. Devices present on both sides keep
                    // their prekey bundles by identity, so rebuilding the exact
                    // same queued envelopes against the refreshed set is safe.
                    if (realtimeEvent.Code == "recipient_devices_changed" &&
                        realtimeEvent.ChatId is not null && realtimeEvent.ClientMsgId is not null)
                    {
                        await RetryMessageAsync(realtimeEvent.ChatId, realtimeEvent.ClientMsgId);
                    }
                    else
                    {
                        Dispatch(() => ErrorMessage = realtimeEvent.Error ?? "Ошибка WebSocket");
                    }
                    break;
            }
        }
        catch (Exception exception) { Dispatch(() => ErrorMessage = exception.Message); }
    }

    /// <summary>
    /// Every identifying field and the ciphertext must be present, otherwise it throws before any
    /// decryption. A valid event is decrypted, shown, then acknowledged.
    /// </summary>
    private async Task HandleEncryptedMessageAsync(RealtimeEvent realtimeEvent)
    {
        if (_crypto is null || _realtime is null ||
            string.IsNullOrWhiteSpace(realtimeEvent.MessageId) ||
            string.IsNullOrWhiteSpace(realtimeEvent.ChatId) ||
            string.IsNullOrWhiteSpace(realtimeEvent.SenderId) ||
            string.IsNullOrWhiteSpace(realtimeEvent.SenderDeviceId) ||
            string.IsNullOrWhiteSpace(realtimeEvent.RecipientDeviceId) ||
            string.IsNullOrWhiteSpace(realtimeEvent.Ciphertext) ||
            string.IsNullOrWhiteSpace(realtimeEvent.CreatedAt))
        {
            throw new InvalidOperationException("Получено неполное E2EE-событие");
        }
        var record = await _crypto.DecryptMessageAsync(realtimeEvent);
        Dispatch(() => UpsertMessage(MessageFromCrypto(record)));
        // Persist the Double Ratchet state before ACK. A crash before ACK causes
        // an idempotent server replay instead of losing a consumed ratchet step.
        await _realtime.AckAsync(realtimeEvent.MessageId);

        // Keep opening fresh prekey sessions when this device becomes the
        // recipient of a pre-key handshake. The server atomically marks one key
        // consumed per transport recipient, so this cannot reserve keys accidentally.
        if (realtimeEvent.MessageType == 3 && _session is not null)
        {
            var deviceState = await _api.CryptoDeviceAsync(_session.Token);
            var replenished = await _crypto.LocalBundleAsync(deviceState.OneTimePreKeyCount);
            if (replenished.OneTimePreKeys.Length > 0)
                await _api.PublishCryptoBundleAsync(_session.Token, replenished);
        }
    }

    /// <summary>
    /// "sent" ties the server Id to the client id in the engine and redraws that record.
    /// "delivered" marks the engine record and updates cached items with that Id in every chat.
    /// Other statuses are ignored.
    /// </summary>
    private void HandleReceipt(RealtimeEvent realtimeEvent)
    {
        if (_crypto is null) return;
        if (realtimeEvent.Status == "sent" && realtimeEvent.ClientMsgId is not null && realtimeEvent.MessageId is not null)
        {
            _crypto.MarkSent(realtimeEvent.ClientMsgId, realtimeEvent.MessageId, realtimeEvent.CreatedAt);
            var record = _crypto.FindByClientId(realtimeEvent.ClientMsgId);
            if (record is not null) Dispatch(() => UpsertMessage(MessageFromCrypto(record)));
        }
        else if (realtimeEvent.Status == "delivered" && realtimeEvent.MessageId is not null)
        {
            _crypto.MarkDelivered(realtimeEvent.MessageId);
            Dispatch(() =>
            {
                foreach (var messages in _messagesByChat.Values)
                {
                    var message = messages.FirstOrDefault(m => m.Id == realtimeEvent.MessageId);
                    // Only cached items that already carry the server Id can be matched here; one
                    // still waiting for its "sent" receipt is not updated.
                    if (message is not null) message.Status = MessageStatus.Delivered;
                }
            });
        }
    }

    /// <summary>
    /// MergeMessages also uses this text as a marker: an item showing it takes the text of a
    /// matching incoming item.
    /// </summary>
    private const string EncryptedPlaceholder = "🔒 Требуется клиент с E2EE";

    /// <summary>
    /// Server messages always get the placeholder text. The local id is the server Id, and the
    /// status is Received for others, or Sent/Delivered for own messages depending on DeliveredAt.
    /// </summary>
    private MessageItem MessageFromServer(ServerMessageDto message)
    {
        var mine = message.SenderId == _session?.User.Id;
        return new()
        {
            LocalId = message.Id,
            Id = message.Id,
            ClientMsgId = message.ClientMsgId,
            ChatId = message.ChatId,
            SenderId = message.SenderId,
            Text = EncryptedPlaceholder,
            CreatedAt = TextHelpers.ParseDate(message.CreatedAt),
            Mine = mine,
            Status = mine
                ? (string.IsNullOrWhiteSpace(message.DeliveredAt) ? MessageStatus.Sent : MessageStatus.Delivered)
                : MessageStatus.Received
        };
    }

    /// <summary>
    /// Maps an engine record, with its decrypted text and the engine's status, to a view item, and
    /// marks it as mine when the sender is the signed-in user.
    /// </summary>
    private MessageItem MessageFromCrypto(CryptoMessageRecord record) => new()
    {
        LocalId = record.LocalId,
        Id = record.Id,
        ClientMsgId = record.ClientMsgId,
        ChatId = record.ChatId,
        SenderId = record.SenderId,
        Text = record.Text,
        CreatedAt = TextHelpers.ParseDate(record.CreatedAt),
        Mine = record.SenderId == _session?.User.Id,
        Status = record.Status
    };

    /// <summary>
    /// Creates the chat's cache list if needed and merges the message. It redraws only when that
    /// chat is active, but always updates the chat's preview text and time.
    /// </summary>
    private void UpsertMessage(MessageItem message)
    {
        if (!_messagesByChat.TryGetValue(message.ChatId, out var messages))
            _messagesByChat[message.ChatId] = messages = [];
        MergeMessages(messages, [message]);
        if (ActiveChat?.ChatId == message.ChatId) RefreshActiveMessages();
        var chat = Chats.FirstOrDefault(item => item.ChatId == message.ChatId);
        if (chat is not null)
        {
            chat.LastText = message.Text;
            chat.LastTime = TextHelpers.ShortDateTime(message.CreatedAt);
            chat.LastActivity = message.CreatedAt;
        }
    }

    /// <summary>
    /// Matches incoming items to existing ones by non-blank Id or ClientMsgId, so a local copy and
    /// its server copy become one item. Unmatched items are appended, and the list is re-sorted.
    /// </summary>
    private static void MergeMessages(List<MessageItem> target, IEnumerable<MessageItem> incoming)
    {
        foreach (var next in incoming)
        {
            var match = target.FirstOrDefault(m =>
                (!string.IsNullOrWhiteSpace(next.Id) && m.Id == next.Id) ||
                (!string.IsNullOrWhiteSpace(next.ClientMsgId) && m.ClientMsgId == next.ClientMsgId));
            if (match is null) { target.Add(next); continue; }
            // An existing Id is never overwritten; only a missing one is filled in.
            match.Id ??= next.Id;
            if (match.Text == EncryptedPlaceholder) match.Text = next.Text;
            match.Status = StrongestStatus(match.Status, next.Status);
        }
        // Ties on CreatedAt are broken by ordinal MergeKey, so equal timestamps always sort the
        // same way between refreshes.
        target.Sort((a, b) =>
        {
            var compare = a.CreatedAt.CompareTo(b.CreatedAt);
            return compare == 0 ? string.CompareOrdinal(a.MergeKey, b.MergeKey) : compare;
        });
    }

    /// <summary>
    /// Returns the higher-ranked status, and on a tie the second argument. Example: Sent against
    /// Delivered gives Delivered, and Failed against Sending gives Sending. Unknown statuses rank
    /// like Failed.
    /// </summary>
    private static MessageStatus StrongestStatus(MessageStatus a, MessageStatus b)
    {
        static int Rank(MessageStatus status) => status switch
        {
            MessageStatus.Failed => 0,
            MessageStatus.Sending => 1,
            MessageStatus.Sent => 2,
            MessageStatus.Delivered => 3,
            MessageStatus.Received => 4,
            _ => 0
        };
        return Rank(b) >= Rank(a) ? b : a;
    }

    /// <summary>
    /// Rebuilds the visible list from the active chat's cache. It clears first, so no chat or no
    /// cache leaves it empty.
    /// </summary>
    private void RefreshActiveMessages()
    {
        Messages.Clear();
        if (ActiveChat is null || !_messagesByChat.TryGetValue(ActiveChat.ChatId, out var messages)) return;
        DateTime? previousDay = null;
        foreach (var message in messages.OrderBy(m => m.CreatedAt).ThenBy(m => m.MergeKey))
        {
            // A day label is set only on the first message of each local calendar day. Example:
            // two Monday messages and one Tuesday message get a Monday label, an empty label and a
            // Tuesday label.
            var day = message.CreatedAt.ToLocalTime().Date;
            message.DayLabel = previousDay == day ? "" : TextHelpers.Day(message.CreatedAt);
            previousDay = day;
            Messages.Add(message);
        }
    }

    /// <summary>
    /// Wraps API work so a 401 tears the session down and any other failure becomes ErrorMessage;
    /// nothing is rethrown to the caller.
    /// </summary>
    private async Task GuardAsync(Func<Task> work)
    {
        try { await work(); }
        catch (ApiException exception) when (exception.StatusCode == 401)
        {
            // Device revocation invalidates the durable manifest and all local
            // E2EE sessions, preventing invisible local decryption after removal.
            await SessionLostAsync("Устройство отключено или сессия истекла. Подключите Windows-клиент заново.");
        }
        catch (Exception exception) { ErrorMessage = exception.Message; }
    }

    /// <summary>
    /// Disconnects before clearing keys, so no realtime event can reach a cleared engine, then
    /// wipes the stored session and account state and returns to the QR screen with the reason
    /// shown.
    /// </summary>
    private async Task SessionLostAsync(string reason)
    {
        _pollTimer.Stop();
        await _callManager.ResetAsync(false);
        if (_realtime is not null) { await _realtime.DisposeAsync(); _realtime = null; }
        _sessionStore.Clear();
        _crypto?.Clear();
        _crypto = null;
        _provisionalCrypto = null;
        _session = null;
        IsLoggedIn = false;
        ResetAccountState();
        ErrorMessage = reason;
        await StartQrAsync();
    }

    /// <summary>
    /// Setting ConnectionState to Offline also tells the call manager that signalling was lost, if
    /// the state actually changed.
    /// </summary>
    private void ResetAccountState()
    {
        Chats.Clear(); Messages.Clear(); Contacts.Clear(); Devices.Clear(); Calls.Clear();
        _messagesByChat.Clear(); _cursorByChat.Clear();
        ActiveChat = null; SelectedContact = null; ActiveCall = null; UserName = ""; UserPhone = "";
        DraftMessage = "";
        ConnectionState = ConnectionState.Offline;
        OnPropertyChanged(nameof(HasChats)); OnPropertyChanged(nameof(HasContacts));
        OnPropertyChanged(nameof(HasDevices)); OnPropertyChanged(nameof(HasCalls));
    }

    /// <summary>
    /// Every call command's can-execute state depends on CallState, ConnectionState or both, so
    /// this is called from both setters.
    /// </summary>
    private void RaiseCallCommandStates()
    {
        ((RelayCommand)StartAudioCallCommand).RaiseCanExecuteChanged();
        ((RelayCommand)StartVideoCallCommand).RaiseCanExecuteChanged();
        ((RelayCommand)AcceptCallCommand).RaiseCanExecuteChanged();
        ((RelayCommand)RejectCallCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CancelCallCommand).RaiseCanExecuteChanged();
        ((RelayCommand)HangupCallCommand).RaiseCanExecuteChanged();
        ((RelayCommand)ToggleMuteCommand).RaiseCanExecuteChanged();
        ((RelayCommand)ToggleVideoCommand).RaiseCanExecuteChanged();
        ((RelayCommand)DismissCallCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Runs the action inline on the UI thread, otherwise queues it with BeginInvoke without
    /// waiting. Callers must not rely on the action having run when Dispatch returns.
    /// </summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// For fire-and-forget work: the exception is logged under the given context tag and shown,
    /// since no caller awaits the task.
    /// </summary>
    private async Task RunGuardedAsync(Func<Task> work, string context)
    {
        try { await work(); }
        catch (Exception exception) { CrashLog.Write(exception, context); ErrorMessage = exception.Message; }
    }
}
