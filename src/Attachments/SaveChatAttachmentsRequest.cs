using TELTATRO.Agents.Core;
using System.Collections.Generic;

namespace TELTATRO.Agents.Drivers.Attachments
{
    /// <summary>
    /// Everything needed to copy a conversation's drafts into its session folder.
    /// </summary>
    /// <param name="Owner">whose session folder the files go into</param>
    /// <param name="ConversationID">the conversation that owns the drafts</param>
    /// <param name="Drafts">the drafts to save</param>
    public sealed record SaveChatAttachmentsRequest(
        AgentOwnerKey Owner,
        string ConversationID,
        IReadOnlyList<DraftAttachment> Drafts);
}
