using System.Text.Json.Serialization;

namespace Obtetix.Windows;

/// <summary>One row of the chat list.</summary>
public sealed record ChatSummaryDto(
    [property: JsonPropertyName("chat_id")] string ChatId,
    [property: JsonPropertyName("other_user")] ChatUserDto OtherUser,
    [property: JsonPropertyName("last_message")] ServerMessageDto LastMessage);

/// <summary>
/// The other participant in a chat list row, read from the "other_user" object. The attributes fix
/// the JSON names, so renaming these C# properties does not change the wire format.
/// </summary>
public sealed record ChatUserDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// The user's chats, each carrying the other participant and the latest
/// message.
/// </summary>
public sealed record ChatsResponse(
    [property: JsonPropertyName("chats")] ChatSummaryDto[] Chats);

/// <summary>
/// A chat's call history.
/// </summary>
public sealed record CallsResponse(
    [property: JsonPropertyName("calls")] CallDto[] Calls);

/// <summary>
/// A page of message rows.
/// </summary>
/// <param name="Messages">Page rows.</param>
/// <param name="NextCursor">
/// Cursor for the next page, or <c>null</c> when there is none.
/// </param>
public sealed record MessagesPage(
    [property: JsonPropertyName("messages")] ServerMessageDto[] Messages,
    [property: JsonPropertyName("next_cursor")] string? NextCursor);
