/*
 * Bindable items for chats, messages and contacts. Fields that can change after creation go
 * through the base SetProperty, while the identity fields are init-only.
 */
namespace Obtetix.Windows;

public sealed class ChatItem : ObservableObject
{
    private bool _isActive;
    private string _lastText = "";
    private string _lastTime = "";
    private DateTimeOffset _lastActivity;

    public required string ChatId { get; init; }
    public required string OtherUserId { get; init; }
    public required string Name { get; init; }

    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
    public string LastText { get => _lastText; set => SetProperty(ref _lastText, value); }
    public string LastTime { get => _lastTime; set => SetProperty(ref _lastTime, value); }
    public DateTimeOffset LastActivity { get => _lastActivity; set => SetProperty(ref _lastActivity, value); }
}

public sealed class MessageItem : ObservableObject
{
    private MessageStatus _status;
    private string _dayLabel = "";
    private string _text = "";

    /// <summary>
    /// Always present, unlike Id and ClientMsgId, so MergeKey never ends up null.
    /// </summary>
    public required string LocalId { get; init; }
    /// <summary>
    /// Settable after creation, unlike the other ids.
    /// </summary>
    public string? Id { get; set; }
    public string? ClientMsgId { get; init; }
    public required string ChatId { get; init; }
    public required string SenderId { get; init; }
    public required string Text { get => _text; set => SetProperty(ref _text, value); }
    public required DateTimeOffset CreatedAt { get; init; }
    public required bool Mine { get; init; }

    public MessageStatus Status { get => _status; set => SetProperty(ref _status, value); }
    public string DayLabel { get => _dayLabel; set => SetProperty(ref _dayLabel, value); }
    /// <summary>
    /// Derived from the init-only CreatedAt, so it needs no change notification of its own.
    /// </summary>
    public string Time => TextHelpers.Clock(CreatedAt);

    /// <summary>Tie-break between messages of the same instant; the same for a message's local and server copies.</summary>
    public string MergeKey => ClientMsgId ?? Id ?? LocalId;
}

public sealed class ContactItem : ObservableObject
{
    private bool _isSelected;

    public required string Phone { get; init; }
    public string? Name { get; init; }
    public required bool IsRegistered { get; init; }
    public string? UserId { get; init; }

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}
