/*
 * Exercises DocumentSharingClient end to end against a local server that is started from a
 * temporary JSON data file. The constructor writes two kinds, two groups and three documents,
 * starts the server and points a client at it, and Dispose stops the server and deletes the file.
 * xUnit creates a new instance for each test, so changes made by calls such as Delete, Rename or
 * StartCollaboration never carry over into another test. Most tests check a call's typed result,
 * such as Ok, NoContent or Conflict, and then read the document back with GetDocument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Libronix.Utility.Json.Web;
using Lorvinix.DocumentSharing.Client;
using Lorvinix.DocumentSharing.Client.Dtos;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Lorvinix.DocumentSharing.Client.Tests
{
    /// <summary>
    /// Each test runs the client against a new in-process stand-in of the service.
    /// </summary>
    public sealed class DocumentSharingClientTests : IDisposable
    {
        public DocumentSharingClientTests()
        {
            // Fixture: A belongs to u1, is a note at revision 1, is published to g1 and has lang
            // en. B belongs to u1, is a sermon and has lang de. C belongs to u2, is a note at
            // revision 3, collaborates in g2 and has lang de. The sermon kind has only an English
            // name.
            File.WriteAllText(m_dataPath, """
                {
                  "kinds": { "note": { "en": "Note", "de": "Notiz" }, "sermon": { "en": "Sermon" } },
                  "groups": [ { "groupId": "g1", "name": "One" }, { "groupId": "g2", "name": "Two" } ],
                  "documents": [
                    { "documentId": "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "title": "Alpha note", "kind": "note", "ownerId": "u1", "revisionNumber": 1,
                      "publicationGroupIds": [ "g1" ], "metadata": [ { "name": "lang", "value": "en" } ] },
                    { "documentId": "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", "title": "Beta sermon", "kind": "sermon", "ownerId": "u1", "revisionNumber": 1,
                      "metadata": [ { "name": "lang", "value": "de" } ] },
                    { "documentId": "cccccccccccccccccccccccccccccccc", "title": "Gamma note", "kind": "note", "ownerId": "u2", "revisionNumber": 3,
                      "collaborationGroupId": "g2", "metadata": [ { "name": "lang", "value": "de" } ] }
                  ]
                }
                """);
            // Port 0 lets the operating system choose a free port, so the client takes the address
            // it needs from the running server's Urls.
            m_service = DocumentSharingServer.Program.Start(new[] { "--urls", "http://127.0.0.1:0", "--data", m_dataPath });
            m_client = new DocumentSharingClient(new Uri(m_service.Urls.First()), new JsonWebServiceClientSettings(), "Bearer test");
        }

        public void Dispose()
        {
            // Dispose is synchronous, so it blocks on StopAsync so that the server is down before
            // the data file is deleted.
            m_service.StopAsync().GetAwaiter().GetResult();
            File.Delete(m_dataPath);
        }

        [Fact]
        public void ListDocuments_FiltersPagesAndCountsFacets()
        {
            // u1 owns A and B, so TotalCount is 2, and offset 1 with limit 1 leaves only B. The
            // facet counts (note 1, sermon 1, en 1, de 1) cover both matches, not just the
            // returned page.
            var page = m_client.ListDocuments(userId: "u1", offset: 1, limit: 1, facets: new[] { "kind", "lang" }).Ok;
            Assert.Equal(2, page.TotalCount);
            Assert.Equal(Id(B), Assert.Single(page.Documents).DocumentId);
            Assert.Equal(new[] { "kind=note:1,sermon:1", "lang=en:1,de:1" }, page.Facets.Select(x => x.Field + "=" + string.Join(",", x.Terms.Select(t => t.Value + ":" + t.Count))));

            // The kind filter leaves A and C, and the lang=de facet selection removes A, leaving
            // only C.
            var selected = m_client.ListDocuments(kinds: "note", selectedFacets: new[] { new SelectedFacetTermDto { Field = "lang", Value = "de" } });
            Assert.Equal(new[] { Id(C) }, Ids(selected));
        }

        [Fact]
        public void ListDocumentsAsAdmin_ListsTheImpersonatedOrTargetUsersDocuments()
        {
            // The first argument alone lists u2's own document, C. Adding targetUserId lists u1's
            // documents instead.
            Assert.Equal(new[] { Id(C) }, Ids(m_client.ListDocumentsAsAdmin("u2")));
            Assert.Equal(new[] { Id(A), Id(B) }, Ids(m_client.ListDocumentsAsAdmin("u2", targetUserId: "u1")));
        }

        [Fact]
        public void ListDeletedDocuments_ListsADeletedDocument()
        {
            // The 1 is A's current revision number, which the delete call takes along with the id.
            m_client.Delete(A, 1);
            Assert.Equal(new[] { Id(A) }, Ids(m_client.ListDeletedDocuments()));
        }

        [Fact]
        public void GetDocument_ReturnsMetadataOrNotFound()
        {
            var document = m_client.GetDocument(A, includeMetadata: true).Ok;
            Assert.Equal("Alpha note", document.Title);
            Assert.Equal("en", Assert.Single(document.Metadata).Value);
            Assert.True(m_client.GetDocument(Guid.NewGuid()).NotFound);
        }

        [Fact]
        public void GetDocuments_ReturnsTheDocumentsAskedFor()
        {
            var response = m_client.GetDocuments(new GetDocumentsRequestDto { DocumentIds = new[] { Id(C), Id(A) } });
            Assert.Equal(new[] { Id(C), Id(A) }, response.Ok.Documents.Select(x => x.DocumentId));
        }

        [Fact]
        public void GetGroupsForDocumentAction_PagesOrRejectsANegativeOffset()
        {
            // Both fixture groups count toward TotalCount 2, and offset 1 with limit 1 returns
            // only the second group, g2.
            var groups = m_client.GetGroupsForDocumentAction(A, DocumentActionDto.Publish, 1, 1).Ok;
            Assert.Equal(2, groups.TotalCount);
            Assert.Equal("g2", Assert.Single(groups.Groups).GroupId);
            Assert.NotNull(m_client.GetGroupsForDocumentAction(A, DocumentActionDto.Collaborate, -1, null).BadRequest);
        }

        [Fact]
        public void GetGroupForDocumentAction_ReturnsTheGroup()
        {
            Assert.Equal("Two", m_client.GetGroupForDocumentAction(A, DocumentActionDto.Collaborate, "g2").Ok.Name);
        }

        [Fact]
        public void GetDeletedDocument_ReturnsADeletedDocument()
        {
            m_client.Delete(B, 1);
            Assert.Equal("Beta sermon", m_client.GetDeletedDocument(B).Ok.Title);
        }

        [Fact]
        public void StartCollaboration_SetsTheGroupOrConflictsOnAnOldRevision()
        {
            // Starting the collaboration raises A from revision 1 to 2, so repeating the call with
            // the now-stale revision 1 returns Conflict.
            Assert.True(m_client.StartCollaboration(A, 1, "g1").NoContent);
            var document = m_client.GetDocument(A).Ok;
            Assert.Equal("g1", document.CollaborationGroupId);
            Assert.Equal(2, document.RevisionNumber);
            Assert.True(m_client.StartCollaboration(A, 1, "g1").Conflict);
        }

        [Fact]
        public void EndCollaboration_ClearsTheGroup()
        {
            // C's fixture revision is 3, so this call passes the document's current revision.
            Assert.Equal(Id(C), m_client.EndCollaboration(C, 3).Ok.DocumentId);
            Assert.Null(m_client.GetDocument(C).Ok.CollaborationGroupId);
        }

        [Fact]
        public void Connect_ToADocumentInCollaboration()
        {
            // C already collaborates in g2, which is the case this test covers.
            Assert.True(m_client.Connect(C).NoContent);
        }

        [Fact]
        public void Disconnect_WithACopyOrWithout()
        {
            // With copy set, the call returns Created with the id of a new document that has C's
            // title. Without it, the call returns only NoContent.
            var copy = m_client.Disconnect(C, copy: true).Created;
            Assert.Equal("Gamma note", m_client.GetDocument(Guid.Parse(copy.DocumentId)).Ok.Title);
            Assert.True(m_client.Disconnect(C).NoContent);
        }

        [Fact]
        public void Delete_RemovesTheDocument()
        {
            Assert.True(m_client.Delete(A, 1).NoContent);
            Assert.True(m_client.GetDocument(A).NotFound);
        }

        [Fact]
        public void Undelete_RestoresTheDocument()
        {
            m_client.Delete(A, 1);
            Assert.True(m_client.Undelete(A, 1).NoContent);
            Assert.NotNull(m_client.GetDocument(A).Ok);
        }

        [Fact]
        public void Rename_SetsTheTitleOrRejectsAnEmptyOne()
        {
            Assert.True(m_client.Rename(A, 1, "Renamed").NoContent);
            Assert.Equal("Renamed", m_client.GetDocument(A).Ok.Title);
            // After the rename, A is at revision 2, so the BadRequest comes from the empty title
            // and not from a stale revision.
            Assert.NotNull(m_client.Rename(A, 2, "").BadRequest);
        }

        [Fact]
        public void Duplicate_FollowedWithProcessAsyncResponse_MakesTheDocument()
        {
            var accepted = m_client.Duplicate(A, "Alpha copy");
            Assert.True(accepted.Accepted);
            // Duplicate returns only Accepted. ProcessAsyncResponse polls every 10 ms until the
            // final Created result arrives.
            var created = m_client.ProcessAsyncResponse(accepted, millisecondsToDelay: 10).Created;
            Assert.Equal("Alpha copy", m_client.GetDocument(Guid.Parse(created.DocumentId)).Ok.Title);
        }

        [Fact]
        public async Task ProcessAsyncResponseAsync_FollowsDuplicateAsyncToItsEnd()
        {
            var created = (await m_client.ProcessAsyncResponseAsync(await m_client.DuplicateAsync(A), millisecondsToDelay: 10)).Created;
            Assert.Equal("Alpha note", m_client.GetDocument(Guid.Parse(created.DocumentId)).Ok.Title);
        }

        [Fact]
        public void ProcessAsyncResponse_RejectsNullAndDoesNotPollWithALimitOfZero()
        {
            Assert.Throws<ArgumentNullException>(() => m_client.ProcessAsyncResponse<DocumentSharingClient.DuplicateDocumentResponse>(null));
            var accepted = m_client.Duplicate(A);
            // A millisecondsToWait of 0 returns the Accepted response object itself, with no
            // polling.
            Assert.Same(accepted, m_client.ProcessAsyncResponse(accepted, millisecondsToWait: 0));
        }

        [Fact]
        public void AddPublicationGroups_PublishesToTheGroupsAndEveryone()
        {
            // The true argument publishes B to everyone as well as to g2.
            Assert.True(m_client.AddPublicationGroups(B, new[] { "g2" }, true).NoContent);
            var document = m_client.GetDocument(B).Ok;
            Assert.Equal(new[] { "g2" }, document.PublicationGroupIds);
            Assert.True(document.IsPublishedToEveryone);
        }

        [Fact]
        public void RemovePublicationGroups_UnpublishesFromTheGroups()
        {
            Assert.True(m_client.RemovePublicationGroups(A, new[] { "g1" }, false).NoContent);
            Assert.Empty(m_client.GetDocument(A).Ok.PublicationGroupIds);
        }

        [Fact]
        public void Republish_ReturnsThePublication()
        {
            var publication = m_client.Republish(A).Ok;
            Assert.Equal(new[] { "g1" }, publication.GroupIds);
            // A has never changed, so the publication reports its fixture group g1 and revision 1.
            Assert.Equal(1, publication.RevisionNumber);
        }

        [Fact]
        public void ListDocumentKinds_ReturnsTheKindIds()
        {
            Assert.Equal(new[] { "note", "sermon" }, m_client.ListDocumentKinds().Ok.Kinds);
        }

        [Fact]
        public void GetDocumentKinds_NamesTheKindsInTheCulture()
        {
            var kinds = m_client.GetDocumentKinds("de").Ok.Kinds;
            Assert.Equal("Notiz", kinds["note"]);
            // Sermon has no German name, so the test expects the kind id itself rather than the
            // English name.
            Assert.Equal("sermon", kinds["sermon"]);
        }

        [Fact]
        public void Copy_MakesANewDocument()
        {
            var copy = m_client.Copy(B).Created;
            Assert.Equal("Beta sermon", m_client.GetDocument(Guid.Parse(copy.DocumentId)).Ok.Title);
        }

        [Fact]
        public void UpdateDocumentMetadata_ReplacesTheItemOfTheSameName()
        {
            var changeSet = new CollectionChangeSetDto<DocumentMetadataItemDto> { Add = new[] { new DocumentMetadataItemDto { Name = "lang", Value = "fr" } } };
            // Adding lang=fr replaces A's existing lang=en item instead of adding a second item,
            // so exactly one item remains.
            Assert.Equal("fr", Assert.Single(m_client.UpdateDocumentMetadata(A, changeSet).Ok.Items).Value);
        }

        [Fact]
        public void GetDocumentMetadata_ReturnsTheItems()
        {
            Assert.Equal("lang", Assert.Single(m_client.GetDocumentMetadata(B).Ok.Items).Name);
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, the same form as the documentId
        /// strings in the fixture data.
        /// </summary>
        private static string Id(Guid documentId) => documentId.ToString("N");

        /// <summary>
        /// Reads Ok directly, so it is used only where the list call is expected to succeed.
        /// </summary>
        private static IEnumerable<string> Ids(DocumentSharingClient.ListDocumentsResponse response) => response.Ok.Documents.Select(x => x.DocumentId);

        /// <summary>
        /// Parsing 32 repeated hex digits gives a Guid whose "N" form matches document A's id in
        /// the fixture data. B and C follow the same pattern.
        /// </summary>
        private static readonly Guid A = new Guid(new string('a', 32));
        private static readonly Guid B = new Guid(new string('b', 32));
        private static readonly Guid C = new Guid(new string('c', 32));

        /// <summary>
        /// GetTempFileName creates an empty file, which the constructor then overwrites with the
        /// fixture data.
        /// </summary>
        private readonly string m_dataPath = Path.GetTempFileName();
        private readonly WebApplication m_service;
        private readonly DocumentSharingClient m_client;
    }
}
