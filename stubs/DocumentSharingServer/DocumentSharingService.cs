// Stand-in for the document-sharing web service, which cannot be had here: its routes, working on
// the data in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lorvinix.DocumentSharing.Client.Dtos;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DocumentSharingServer
{
    public sealed class DocumentSharingService
    {
        public DocumentSharingService(ServiceData data)
        {
            m_data = data;
        }

        public void Map(WebApplication app)
        {
            // One line a request; requests are served one at a time.
            app.Use(async (context, next) =>
            {
                var request = context.Request;
                Console.WriteLine($"{request.Method} {request.Path}{request.QueryString} Authorization: {request.Headers.Authorization} x-lorvinix-auth-version: {request.Headers["x-lorvinix-auth-version"]}");
                await m_gate.WaitAsync();
                try
                {
                    await next(context);
                }
                finally
                {
                    m_gate.Release();
                }
            });

            app.MapGet("/documents", (HttpRequest request) => List(request, false, request.Query["userId"]));
            app.MapGet("/users/{impersonatedUserId}/documents", (HttpRequest request, string impersonatedUserId, string targetUserId) => List(request, false, targetUserId ?? impersonatedUserId));
            app.MapGet("/documents/deleted", (HttpRequest request) => List(request, true, request.Query["userId"]));
            app.MapGet("/documents/{documentId}", (string documentId, bool? includeMetadata) => WithDocument(documentId, false, x => Results.Ok(Output(x, includeMetadata == true))));
            app.MapGet("/documents/deleted/{documentId}", (string documentId, bool? includeMetadata) => WithDocument(documentId, true, x => Results.Ok(Output(x, includeMetadata == true))));
            app.MapPost("/documents/get", (GetDocumentsRequestDto body) =>
            {
                var documents = (body.DocumentIds ?? []).Select(id => Find(id, false)).Where(x => x != null).Select(x => Output(x, body.IncludeMetadata == true)).ToList();
                return documents.Count == 0 ? Results.NotFound() : Results.Ok(new GetDocumentsResponseDto { Documents = documents });
            });

            app.MapGet("/documents/{documentId}/actions/{documentAction}/groups", (string documentId, int? offset, int? limit) => WithDocument(documentId, false, x =>
                offset < 0 || limit < 0 ? BadRequest("Offset and limit may not be negative.") :
                Results.Ok(new GroupCollectionDto { Groups = m_data.Groups.Skip(offset ?? 0).Take(limit ?? int.MaxValue).ToList(), TotalCount = m_data.Groups.Count })));
            app.MapGet("/documents/{documentId}/actions/{documentAction}/groups/{groupId}", (string documentId, string groupId) => WithDocument(documentId, false, x =>
                FindGroup(groupId) is GroupDto group ? Results.Ok(group) : Results.NotFound()));

            app.MapPost("/documents/{documentId}/{revisionNumber}/collaboration/start", (string documentId, long revisionNumber, DocumentChangeSetDto body) => WithRevision(documentId, revisionNumber, false, x =>
            {
                if (FindGroup(body.GroupId) == null)
                    return BadRequest("The group does not exist.");
                x.CollaborationGroupId = body.GroupId;
                x.RevisionNumber++;
                return Results.NoContent();
            }));
            app.MapPost("/documents/{documentId}/{revisionNumber}/collaboration/end", (string documentId, long revisionNumber) => WithRevision(documentId, revisionNumber, false, x =>
            {
                if (x.CollaborationGroupId == null)
                    return BadRequest("The document is not in collaboration.");
                x.CollaborationGroupId = null;
                x.RevisionNumber++;
                return Results.Ok(new DocumentIdDto { DocumentId = x.DocumentId });
            }));
            app.MapPost("/documents/{documentId}/collaboration/connect", (string documentId) => WithDocument(documentId, false, x =>
                x.CollaborationGroupId == null ? BadRequest("The document is not in collaboration.") : Results.NoContent()));
            app.MapPost("/documents/{documentId}/collaboration/disconnect", (string documentId, bool? copy) => WithDocument(documentId, false, x =>
                copy == true ? Created(AddCopy(x, null)) : Results.NoContent()));

            app.MapDelete("/documents/{documentId}/{revisionNumber}", (string documentId, long revisionNumber) => WithRevision(documentId, revisionNumber, false, x =>
            {
                m_deletedIds.Add(x.DocumentId);
                return Results.NoContent();
            }));
            app.MapDelete("/documents/deleted/{documentId}/{revisionNumber}", (string documentId, long revisionNumber) => WithRevision(documentId, revisionNumber, true, x =>
            {
                m_deletedIds.Remove(x.DocumentId);
                return Results.NoContent();
            }));
            app.MapPost("/documents/{documentId}/{revisionNumber}/rename", (string documentId, long revisionNumber, DocumentChangeSetDto body) => WithRevision(documentId, revisionNumber, false, x =>
            {
                if (string.IsNullOrWhiteSpace(body.Title))
                    return BadRequest("The title may not be empty.");
                x.Title = body.Title;
                x.RevisionNumber++;
                return Results.NoContent();
            }));

            app.MapPost("/documents/{documentId}/duplicate", (HttpRequest request, string documentId, DocumentChangeSetDto body) => WithDocument(documentId, false, x =>
            {
                string operationId = Guid.NewGuid().ToString("N");
                m_operations[operationId] = new Operation { Source = x, Title = body.Title };
                return Results.Accepted(OperationUri(request, operationId));
            }));
            app.MapGet("/operations/{operationId}", (HttpRequest request, string operationId) =>
            {
                if (!m_operations.TryGetValue(operationId, out var operation))
                    return Results.NotFound();
                // The new document is made at the second poll, so a client sees the operation running.
                if (!operation.Polled)
                {
                    operation.Polled = true;
                    return Results.Accepted(OperationUri(request, operationId));
                }
                operation.NewDocumentId ??= AddCopy(operation.Source, operation.Title);
                return Created(operation.NewDocumentId);
            });
            app.MapPost("/documents/{documentId}/copy", (string documentId) => WithDocument(documentId, false, x => Created(AddCopy(x, null))));

            app.MapPost("/documents/{documentId}/publication/groups/add", (string documentId, AddPublicationGroupsDto body) => WithDocument(documentId, false, x =>
                Publish(x, body.GroupIds, true, body.AddToAllUsers)));
            app.MapPost("/documents/{documentId}/publication/groups/remove", (string documentId, RemovePublicationGroupsDto body) => WithDocument(documentId, false, x =>
                Publish(x, body.GroupIds, false, body.RemoveFromAllUsers)));
            app.MapPost("/documents/{documentId}/publication/republish", (string documentId) => WithDocument(documentId, false, x =>
                x.PublicationGroupIds?.Count > 0 || x.IsPublishedToEveryone
                    ? Results.Ok(new PublicationDto { GroupIds = x.PublicationGroupIds, IsPublishedToEveryone = x.IsPublishedToEveryone, RevisionNumber = x.RevisionNumber })
                    : BadRequest("The document is not published.")));

            app.MapGet("/kinds", (string culture) => culture == null
                ? Results.Ok(new ListDocumentKindsResultDto { Kinds = m_data.Kinds.Keys.ToList() })
                : Results.Ok(new DocumentKindsDto { Kinds = m_data.Kinds.ToDictionary(x => x.Key, x => x.Value.GetValueOrDefault(culture, x.Key)) }));

            app.MapGet("/documents/{documentId}/metadata", (string documentId) => WithDocument(documentId, false, x =>
                Results.Ok(new DocumentMetadataCollectionDto { Items = x.Metadata ?? [] })));
            app.MapPatch("/documents/{documentId}/metadata", (string documentId, CollectionChangeSetDto<DocumentMetadataItemDto> body) => WithDocument(documentId, false, x =>
            {
                // An added item replaces the one of the same name; a removed one is matched by name.
                var changed = (body.Add ?? []).Concat(body.Remove ?? []).ToList();
                if (changed.Any(item => string.IsNullOrEmpty(item.Name)))
                    return BadRequest("A metadata item has no name.");
                x.Metadata = (x.Metadata ?? []).Where(item => !changed.Any(change => change.Name == item.Name)).Concat(body.Add ?? []).ToList();
                return Results.Ok(new DocumentMetadataCollectionDto { Items = x.Metadata });
            }));
        }

        private IResult List(HttpRequest request, bool deleted, string ownerId)
        {
            var query = request.Query;
            int offset = int.TryParse(query["offset"], out int offsetValue) ? offsetValue : 0;
            int limit = int.TryParse(query["limit"], out int limitValue) ? limitValue : int.MaxValue;
            if (offset < 0 || limit < 0)
                return BadRequest("Offset and limit may not be negative.");

            string groupId = query["groupId"], kinds = query["kinds"], filter = query["filter"], facets = query["facets"], selectedFacets = query["selectedFacets"];
            var documents = m_data.Documents.Where(x => m_deletedIds.Contains(x.DocumentId) == deleted);
            if (ownerId != null)
                documents = documents.Where(x => x.OwnerId == ownerId);
            if (groupId != null)
                documents = documents.Where(x => x.PublicationGroupIds?.Contains(groupId) == true);
            if (query["isPublishedToEveryone"] == "true")
                documents = documents.Where(x => x.IsPublishedToEveryone);
            if (kinds != null)
                documents = documents.Where(x => kinds.Split(',').Contains(x.Kind));
            if (filter != null)
                documents = documents.Where(x => x.Title?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true);
            foreach (var term in selectedFacets?.Split(',') ?? [])
            {
                var parts = term.Split(':', 2);
                documents = documents.Where(x => FacetValue(x, parts[0]) == parts.ElementAtOrDefault(1));
            }

            var matched = documents.ToList();
            return Results.Ok(new ListDocumentsResultDto
            {
                Documents = matched.Skip(offset).Take(limit).Select(x => Output(x, query["includeMetadata"] == "true")).ToList(),
                TotalCount = matched.Count,
                Facets = facets?.Split(',').Select(field => new FacetDto
                {
                    Field = field,
                    Terms = matched.Select(x => FacetValue(x, field)).Where(x => x != null).GroupBy(x => x)
                        .Select(x => new FacetTermDto { Value = x.Key, Count = x.Count() }).ToList(),
                }).ToList(),
            });
        }

        private IResult Publish(DocumentDto document, IReadOnlyList<string> groupIds, bool add, bool allUsers)
        {
            groupIds ??= [];
            if (groupIds.Any(x => FindGroup(x) == null))
                return BadRequest("A group does not exist.");
            var current = document.PublicationGroupIds ?? [];
            document.PublicationGroupIds = (add ? current.Union(groupIds) : current.Except(groupIds)).ToList();
            if (allUsers)
                document.IsPublishedToEveryone = add;
            return Results.NoContent();
        }

        private string AddCopy(DocumentDto source, string title)
        {
            var copy = Output(source, true);
            copy.DocumentId = Guid.NewGuid().ToString("N");
            copy.Title = title ?? source.Title;
            copy.RevisionNumber = 1;
            copy.CollaborationGroupId = null;
            copy.PublicationGroupIds = [];
            copy.IsPublishedToEveryone = false;
            m_data.Documents.Add(copy);
            return copy.DocumentId;
        }

        private IResult WithRevision(string documentId, long revisionNumber, bool deleted, Func<DocumentDto, IResult> action)
        {
            return WithDocument(documentId, deleted, x => x.RevisionNumber == revisionNumber ? action(x) : Results.Conflict());
        }

        private IResult WithDocument(string documentId, bool deleted, Func<DocumentDto, IResult> action)
        {
            var document = Find(documentId, deleted);
            return document == null ? Results.NotFound() : action(document);
        }

        private DocumentDto Find(string documentId, bool deleted)
        {
            return m_data.Documents.FirstOrDefault(x => x.DocumentId == documentId && m_deletedIds.Contains(x.DocumentId) == deleted);
        }

        private GroupDto FindGroup(string groupId)
        {
            return m_data.Groups.FirstOrDefault(x => x.GroupId == groupId);
        }

        private static string FacetValue(DocumentDto document, string field)
        {
            return field == "kind" ? document.Kind : document.Metadata?.FirstOrDefault(x => x.Name == field)?.Value;
        }

        private static DocumentDto Output(DocumentDto document, bool includeMetadata)
        {
            return new DocumentDto
            {
                DocumentId = document.DocumentId,
                Title = document.Title,
                Kind = document.Kind,
                OwnerId = document.OwnerId,
                RevisionNumber = document.RevisionNumber,
                CollaborationGroupId = document.CollaborationGroupId,
                PublicationGroupIds = document.PublicationGroupIds,
                IsPublishedToEveryone = document.IsPublishedToEveryone,
                Metadata = includeMetadata ? document.Metadata : null,
            };
        }

        private static IResult Created(string documentId)
        {
            return Results.Created($"/documents/{documentId}", new DocumentIdDto { DocumentId = documentId });
        }

        private static IResult BadRequest(string message)
        {
            return Results.BadRequest(new ServiceErrorDto { Message = message });
        }

        private static string OperationUri(HttpRequest request, string operationId)
        {
            return $"{request.Scheme}://{request.Host}/operations/{operationId}";
        }

        private sealed class Operation
        {
            public DocumentDto Source { get; set; }
            public string Title { get; set; }
            public bool Polled { get; set; }
            public string NewDocumentId { get; set; }
        }

        private readonly ServiceData m_data;
        private readonly HashSet<string> m_deletedIds = new();
        private readonly Dictionary<string, Operation> m_operations = new();
        private readonly SemaphoreSlim m_gate = new(1);
    }
}
