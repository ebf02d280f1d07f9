using System.Collections.Generic;
using Newtonsoft.Json;

namespace Storage.Server.Controllers.Controllers.Projects.Entities
{
    /// <summary>
    /// A commit as GitLab and GitHub push events send it (snake_case JSON).
    /// </summary>
    public sealed class WebhookCommit
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("author")]
        public WebhookCommitAuthor Author { get; set; }

        [JsonProperty("added")]
        public List<string> Added { get; set; }

        [JsonProperty("removed")]
        public List<string> Removed { get; set; }

        [JsonProperty("modified")]
        public List<string> Modified { get; set; }
    }

    /// <summary>The author of a pushed commit.</summary>
    public sealed class WebhookCommitAuthor
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }
    }

    /// <summary>The GitLab project an event comes from.</summary>
    public sealed class GitLabWebhookProject
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>"group/project", what an integration's repository path is compared with.</summary>
        [JsonProperty("path_with_namespace")]
        public string PathWithNamespace { get; set; }

        [JsonProperty("web_url")]
        public string WebUrl { get; set; }
    }

    /// <summary>GitLab "Push Hook" event.</summary>
    public sealed class GitLabPushWebhook
    {
        [JsonProperty("object_kind")]
        public string ObjectKind { get; set; }

        /// <summary>The pushed ref, "refs/heads/branch".</summary>
        [JsonProperty("ref")]
        public string Ref { get; set; }

        [JsonProperty("before")]
        public string Before { get; set; }

        [JsonProperty("after")]
        public string After { get; set; }

        [JsonProperty("user_name")]
        public string UserName { get; set; }

        [JsonProperty("project")]
        public GitLabWebhookProject Project { get; set; }

        /// <summary>The pushed commits, newest first as GitLab lists them.</summary>
        [JsonProperty("commits")]
        public List<WebhookCommit> Commits { get; set; }

        [JsonProperty("total_commits_count")]
        public int TotalCommitsCount { get; set; }
    }

    /// <summary>The attributes of a merge request or a note (GitLab "object_attributes").</summary>
    public sealed class GitLabObjectAttributes
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        /// <summary>The merge request number within its project.</summary>
        [JsonProperty("iid")]
        public long Iid { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("note")]
        public string Note { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("source_branch")]
        public string SourceBranch { get; set; }

        [JsonProperty("target_branch")]
        public string TargetBranch { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }

    /// <summary>GitLab "Merge Request Hook" event; the merge request is its "object_attributes".</summary>
    public sealed class GitLabMergeRequestWebhook
    {
        [JsonProperty("object_kind")]
        public string ObjectKind { get; set; }

        [JsonProperty("project")]
        public GitLabWebhookProject Project { get; set; }

        [JsonProperty("object_attributes")]
        public GitLabObjectAttributes MergeRequest { get; set; }
    }

    /// <summary>GitLab "Note Hook" event (a comment); a comment on a merge request also carries it.</summary>
    public sealed class GitLabNoteWebhook
    {
        [JsonProperty("object_kind")]
        public string ObjectKind { get; set; }

        [JsonProperty("project")]
        public GitLabWebhookProject Project { get; set; }

        [JsonProperty("object_attributes")]
        public GitLabObjectAttributes ObjectAttributes { get; set; }

        [JsonProperty("merge_request")]
        public GitLabObjectAttributes MergeRequest { get; set; }
    }

    /// <summary>GitHub "push" event; only its head commit is read.</summary>
    public sealed class GitHubPushWebhook
    {
        [JsonProperty("ref")]
        public string Ref { get; set; }

        [JsonProperty("head_commit")]
        public WebhookCommit HeadCommit { get; set; }

        [JsonProperty("commits")]
        public List<WebhookCommit> Commits { get; set; }
    }
}
