/*
 * Declares an asynchronous contract for saving chat attachments, which yields SavedAttachment
 * records giving name, working-directory-relative path, size and media type, and for deleting
 * them.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers.Attachments;

public sealed record SavedAttachment(
    string FileName,
    string WorkingDirectoryRelativePath,
    long SizeBytes,
    string MediaType);

public interface IChatAttachmentStore
{
    Task<IReadOnlyList<SavedAttachment>> Save(
        SaveChatAttachmentsRequest request,
        CancellationToken token);
    /// <summary>
    /// Deletion is scoped by owner and conversation ID, not by individual attachment.
    /// </summary>
    Task Delete(
        AgentOwnerKey owner,
        string conversationID,
        CancellationToken token);
}
