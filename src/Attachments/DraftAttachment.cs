namespace TELTATRO.Agents.Drivers.Attachments;

/// <summary>
/// Represents a single draft attachment that can be added to a Jira ticket.
/// </summary>
/// <param name="FileName">The target file name (including extension).</param>
/// <param name="Bytes">File contents as bytes.</param>
/// <param name="MediaType">MIME media type such as "text/plain" or "application/json".</param>
public sealed record DraftAttachment(string FileName, byte[] Bytes, string MediaType);
