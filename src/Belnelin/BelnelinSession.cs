/*
 * Plain data types for the session, the matched project, the active document snapshot and
 * incidents. Only the computed properties carry logic: session validity, project membership,
 * closed and critical status, the incident fingerprint used to avoid repeated alerts, and
 * resolution of a numeric element id.
 */
using System;
using System.Collections.Generic;

namespace RevitMcpAddin.Belnelin
{
    public sealed class BelnelinSession
    {
        public string Email { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Uid { get; set; } = "";
        public string CompanyName { get; set; } = "Elbevex";
        public string Token { get; set; } = "";
        public DateTime SignedInUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Validity depends only on a non-blank Email. Token and Uid are not checked.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(Email);
    }

    public sealed class BelnelinProjectRef
    {
        public string ProjectId { get; set; } = "";
        public string ModelCode { get; set; } = "";
        public string GroupCode { get; set; } = "";
        public string GroupName { get; set; } = "";
        public string Discipline { get; set; } = "";
    }

    public sealed class ActiveDocumentSnapshot
    {
        public bool HasDocument { get; set; }
        public string Title { get; set; } = "";
        public string PathName { get; set; } = "";
        public string CentralPath { get; set; } = "";
        public bool IsWorkshared { get; set; }
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
        public BelnelinProjectRef BelnelinProject { get; set; }

        /// <summary>
        /// A document counts as in a project only when a project was matched and its ProjectId is
        /// not blank.
        /// </summary>
        public bool IsInBelnelin => BelnelinProject != null && !string.IsNullOrWhiteSpace(BelnelinProject.ProjectId);
    }

    public sealed class BelnelinIncidentReply
    {
        public string AuthorName { get; set; } = "";
        public string AuthorEmail { get; set; } = "";
        public string Text { get; set; } = "";
        public string CreatedAt { get; set; } = "";
    }

    public sealed class BelnelinIncident
    {
        public string Id { get; set; } = "";
        public string Code { get; set; } = "";
        public string ProjectId { get; set; } = "";
        public string ProjectCode { get; set; } = "";
        public string GroupCode { get; set; } = "";
        public string Type { get; set; } = "";
        public string Comment { get; set; } = "";
        public string Priority { get; set; } = "Normal";
        public string Status { get; set; } = "Pendiente";
        public string Assignee { get; set; } = "";
        public string AssigneeEmail { get; set; } = "";
        public string ViewLabel { get; set; } = "";
        public string ElementId { get; set; } = "";
        public string ElementLabel { get; set; } = "";
        public string Workset { get; set; } = "";
        public string AuthorName { get; set; } = "";
        public string AuthorEmail { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public List<BelnelinIncidentReply> Replies { get; set; } = new List<BelnelinIncidentReply>();
        public long? RevitId { get; set; }

        /// <summary>
        /// Only these three statuses are closed, ignoring case. Any other value, including the
        /// default "Pendiente", counts as open.
        /// </summary>
        public bool IsClosedStatus =>
            string.Equals(Status, "Aprobado", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Status, "Verificado", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Status, "Resuelta", StringComparison.OrdinalIgnoreCase);

        public bool IsCritical => string.Equals(Priority, "Crítico", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Changes whenever the assignee email, status or UpdatedAt change, so the monitor treats
        /// such an incident as new for alerting.
        /// </summary>
        public string Fingerprint => $"{ProjectId}|{Id}|{AssigneeEmail}|{Status}|{UpdatedAt}";

        /// <summary>
        /// A positive RevitId wins. Otherwise ElementId is trimmed, an optional "EL_" prefix is
        /// dropped and the rest is parsed. Example: "EL_12345" gives 12345, while "0", "EL_" or
        /// text give null.
        /// </summary>
        public long? ResolveNumericElementId()
        {
            if (RevitId != null && RevitId.Value > 0) return RevitId.Value;
            if (string.IsNullOrWhiteSpace(ElementId)) return null;
            var raw = ElementId.Trim();
            if (raw.StartsWith("EL_", StringComparison.OrdinalIgnoreCase))
                raw = raw.Substring(3);
            return long.TryParse(raw, out long numericId) && numericId > 0 ? (long?)numericId : null;
        }
    }
}
