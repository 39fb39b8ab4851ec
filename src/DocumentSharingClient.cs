/*
 * Wraps a document-sharing JSON web service behind typed methods. Most operations come as a
 * synchronous and an asynchronous pair that share one private Create...Request builder. The
 * builder fixes the route, the route and query values, the HTTP method and any JSON body, so only
 * the final GetResponse or GetResponseAsync call differs. Every request comes from the base
 * class's CreateRequest, and the OnRequestCreated override adds a version header plus the optional
 * Authorization header given to the constructor. Some calls return AsyncResponse subclasses, which
 * ProcessAsyncResponse and ProcessAsyncResponseAsync poll through their Location until the service
 * stops reporting Accepted or the time budget runs out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Libronix.Utility;
using Libronix.Utility.Json.Web;
using Libronix.Utility.Net;
using Lorvinix.DocumentSharing.Client.Dtos;

namespace Lorvinix.DocumentSharing.Client
{
    /// <summary>
    /// Service client whose only instance state is the authorization header captured at
    /// construction. It is read-only, so one instance produces the same headers for every request
    /// it creates.
    /// </summary>
    public class DocumentSharingClient : JsonWebServiceClientBase
    {
        /// <param name="baseUri">Base URI.</param>
        /// <param name="settings">Service settings.</param>
        /// <param name="authorizationHeader">Authorization header.</param>
        public DocumentSharingClient(Uri baseUri, JsonWebServiceClientSettings settings, string authorizationHeader = null)
            : base(baseUri, settings)
        {
            // A null header is kept as null, and OnRequestCreated then sends no Authorization
            // header at all, not an empty one.
            m_authorizationHeader = authorizationHeader;
        }
        
        /// <summary>
        /// Builds its request inline on the "kinds" route with a culture value and has no async
        /// counterpart. ListDocumentKinds uses the same route but takes no culture and returns a
        /// different response type.
        /// </summary>
        public GetDocumentKindsResponse GetDocumentKinds(string culture)
        {
            return CreateRequest<GetDocumentKindsResponse>("kinds", new
            {
                culture
            }).GetResponse();
        }
        
        /// <summary>
        /// Synchronous listing. All filtering, paging and facet arguments go unchanged to
        /// CreateListDocumentsRequest, which also formats the two facet lists.
        /// </summary>
        public ListDocumentsResponse ListDocuments(string userId = null, string groupId = null, bool isPublishedToEveryone = false, string show = null, string filter = null, string order = null, int? offset = null, int? limit = null, bool? includeMetadata = null, string culture = null, string kinds = null, bool showDownloaded = true, IReadOnlyList<string> facets = null, IReadOnlyList<SelectedFacetTermDto> selectedFacets = null)
        {
            // The request is built and sent in one expression, so no partially configured request
            // escapes this method.
            return CreateListDocumentsRequest(userId, groupId, isPublishedToEveryone, show, filter, order, offset, limit, includeMetadata, culture, kinds, showDownloaded, facets, selectedFacets).GetResponse();
        }
        /// <summary>
        /// Async twin of ListDocuments. The token is used only when sending; building the request
        /// does not observe it.
        /// </summary>
        public Task<ListDocumentsResponse> ListDocumentsAsync(string userId = null, string groupId = null, bool isPublishedToEveryone = false, string show = null, string filter = null, string order = null, int? offset = null, int? limit = null, bool? includeMetadata = null, string culture = null, string kinds = null, bool showDownloaded = true, IReadOnlyList<string> facets = null, IReadOnlyList<SelectedFacetTermDto> selectedFacets = null, CancellationToken token = default(CancellationToken))
        {
            return CreateListDocumentsRequest(userId, groupId, isPublishedToEveryone, show, filter, order, offset, limit, includeMetadata, culture, kinds, showDownloaded, facets, selectedFacets).GetResponseAsync(token);
        }
        
        /// <summary>
        /// Lists documents through the admin route, where impersonatedUserId is part of the path
        /// and targetUserId is a separate value. Unlike ListDocuments, it has no showDownloaded or
        /// facet parameters.
        /// </summary>
        public ListDocumentsResponse ListDocumentsAsAdmin(string impersonatedUserId, string targetUserId = null, string groupId = null, bool isPublishedToEveryone = false, string show = null, string filter = null, string order = null, int? offset = null, int? limit = null, bool? includeMetadata = null, string culture = null, string kinds = null)
        {
            return CreateListDocumentsAsAdminRequest(impersonatedUserId, targetUserId, groupId, isPublishedToEveryone, show, filter, order, offset, limit, includeMetadata, culture, kinds).GetResponse();
        }
        /// <summary>
        /// Async twin of ListDocumentsAsAdmin. It builds the same request and passes the token to
        /// GetResponseAsync.
        /// </summary>
        public Task<ListDocumentsResponse> ListDocumentsAsAdminAsync(string impersonatedUserId, string targetUserId = null, string groupId = null, bool isPublishedToEveryone = false, string show = null, string filter = null, string order = null, int? offset = null, int? limit = null, bool? includeMetadata = null, string culture = null, string kinds = null, CancellationToken token = default(CancellationToken))
        {
            return CreateListDocumentsAsAdminRequest(impersonatedUserId, targetUserId, groupId, isPublishedToEveryone, show, filter, order, offset, limit, includeMetadata, culture, kinds).GetResponseAsync(token);
        }
        
        /// <summary>
        /// Lists documents from the documents/deleted route. It accepts neither kinds nor
        /// isPublishedToEveryone, so those values are never sent for deleted listings.
        /// </summary>
        public ListDocumentsResponse ListDeletedDocuments(string userId = null, string groupId = null, string show = null, string filter = null, string order = null, int? offset = null, int? limit = null, bool? includeMetadata = null, string culture = null)
        {
            return CreateListDeletedDocumentsRequest(userId, groupId, show, filter, order, offset, limit, includeMetadata, culture).GetResponse();
        }
        /// <summary>
        /// Async twin of ListDeletedDocuments, with the same arguments plus a cancellation token.
        /// </summary>
        public Task<ListDocumentsResponse> ListDeletedDocumentsAsync(string userId = null, string groupId = null, string show = null, string filter = null, string order = null, int? offset = null, int? limit = null, bool? includeMetadata = null, string culture = null, CancellationToken token = default(CancellationToken))
        {
            return CreateListDeletedDocumentsRequest(userId, groupId, show, filter, order, offset, limit, includeMetadata, culture).GetResponseAsync(token);
        }
        
        /// <param name="documentId">Document identifier.</param>
        /// <param name="includeMetadata">True to include metadata.</param>
        /// <param name="culture">Culture to optimize thumbnail retrieval.</param>
        public GetDocumentResponse GetDocument(Guid documentId, bool? includeMetadata = null, string culture = null)
        {
            // Both GetDocument overloads share CreateGetDocumentRequest, so the route and id
            // formatting are defined once.
            return CreateGetDocumentRequest(documentId, includeMetadata, culture).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="includeMetadata">True to include metadata.</param>
        /// <param name="culture">Culture to optimize thumbnail retrieval.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<GetDocumentResponse> GetDocumentAsync(Guid documentId, bool? includeMetadata = null, string culture = null, CancellationToken token = default(CancellationToken))
        {
            return CreateGetDocumentRequest(documentId, includeMetadata, culture).GetResponseAsync(token);
        }

        /// <summary>
        /// Unlike the single-document lookup, the whole request DTO travels as a JSON body on a
        /// POST rather than as route or query values.
        /// </summary>
        public GetDocumentsResponse GetDocuments(GetDocumentsRequestDto request)
        {
            return CreateGetDocumentsRequest(request).GetResponse();
        }
        /// <summary>
        /// Async twin of GetDocuments, sending the same POST body.
        /// </summary>
        public Task<GetDocumentsResponse> GetDocumentsAsync(GetDocumentsRequestDto request, CancellationToken token = default(CancellationToken))
        {
            return CreateGetDocumentsRequest(request).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="documentAction">Document action to check groups against.</param>
        /// <param name="offset">Number of results to skip.</param>
        /// <param name="limit">Maximum number of results to return.</param>
        public GetGroupsForDocumentActionResponse GetGroupsForDocumentAction(Guid documentId, DocumentActionDto documentAction, int? offset, int? limit)
        {
            // Offset and limit are nullable and passed as they are. A null here does not turn into
            // zero in this class.
            return CreateGetGroupsForDocumentActionRequest(documentId, documentAction, offset, limit).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="documentAction">Document action to check groups against.</param>
        /// <param name="offset">Number of results to skip.</param>
        /// <param name="limit">Maximum number of results to return.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<GetGroupsForDocumentActionResponse> GetGroupsForDocumentActionAsync(Guid documentId, DocumentActionDto documentAction, int? offset, int? limit, CancellationToken token = default(CancellationToken))
        {
            // Shares CreateGetGroupsForDocumentActionRequest with the synchronous overload.
            return CreateGetGroupsForDocumentActionRequest(documentId, documentAction, offset, limit).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="documentAction">Document action to check groups against.</param>
        /// <param name="groupId">Group identifier.</param>
        public GetGroupForDocumentActionResponse GetGroupForDocumentAction(Guid documentId, DocumentActionDto documentAction, string groupId)
        {
            // Looks up one group for a document action. groupId fills the last route placeholder
            // as a string, without the formatting applied to documentId.
            return CreateGetGroupForDocumentActionRequest(documentId, documentAction, groupId).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="documentAction">Document action to check groups against.</param>
        /// <param name="groupId">Group identifier.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<GetGroupForDocumentActionResponse> GetGroupForDocumentActionAsync(Guid documentId, DocumentActionDto documentAction, string groupId, CancellationToken token = default(CancellationToken))
        {
            return CreateGetGroupForDocumentActionRequest(documentId, documentAction, groupId).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="includeMetadata">True to include metadata.</param>
        /// <param name="culture">Culture to optimize thumbnail retrieval.</param>
        public GetDocumentResponse GetDeletedDocument(Guid documentId, bool? includeMetadata = null, string culture = null)
        {
            // Same shape as GetDocument, but routed under documents/deleted, and it returns the
            // same GetDocumentResponse type.
            return CreateGetDeletedDocumentRequest(documentId, includeMetadata, culture).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="includeMetadata">True to include metadata.</param>
        /// <param name="culture">Culture to optimize thumbnail retrieval.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<GetDocumentResponse> GetDeletedDocumentAsync(Guid documentId, bool? includeMetadata = null, string culture = null, CancellationToken token = default(CancellationToken))
        {
            return CreateGetDeletedDocumentRequest(documentId, includeMetadata, culture).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="revisionNumber">Revision number.</param>
        /// <param name="groupId">Id of group to use for collaboration.</param>
        public NoContentAsyncResponse StartCollaboration(Guid documentId, long revisionNumber, string groupId)
        {
            // Returns a NoContentAsyncResponse, which derives from AsyncResponse, so an Accepted
            // result can be handed to ProcessAsyncResponse to wait for completion.
            return CreateStartCollaborationRequest(documentId, revisionNumber, groupId).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="revisionNumber">Revision number.</param>
        /// <param name="groupId">Id of group to use for collaboration.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<NoContentAsyncResponse> StartCollaborationAsync(Guid documentId, long revisionNumber, string groupId, CancellationToken token = default(CancellationToken))
        {
            return CreateStartCollaborationRequest(documentId, revisionNumber, groupId).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="revisionNumber">Revision number.</param>
        public EndCollaborationResponse EndCollaboration(Guid documentId, long revisionNumber)
        {
            // EndCollaborationResponse also derives from AsyncResponse, so an Accepted result can
            // be polled the same way as StartCollaboration's.
            return CreateEndCollaborationRequest(documentId, revisionNumber).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="revisionNumber">Revision number.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<EndCollaborationResponse> EndCollaborationAsync(Guid documentId, long revisionNumber, CancellationToken token = default(CancellationToken))
        {
            return CreateEndCollaborationRequest(documentId, revisionNumber).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        public NoContentAsyncResponse Connect(Guid documentId)
        {
            // Connect sends only the document id, with no revision number, unlike the
            // collaboration start and end calls.
            return CreateConnectRequest(documentId).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<NoContentAsyncResponse> ConnectAsync(Guid documentId, CancellationToken token = default(CancellationToken))
        {
            return CreateConnectRequest(documentId).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="copy">Whether to make a copy of the document upon disconnecting.</param>
        public DisconnectResponse Disconnect(Guid documentId, bool? copy = null)
        {
            // A null copy is passed through as null, so this class does not choose between copying
            // and not copying.
            return CreateDisconnectRequest(documentId, copy).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="copy">Whether to make a copy of the document upon disconnecting.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<DisconnectResponse> DisconnectAsync(Guid documentId, bool? copy = null, CancellationToken token = default(CancellationToken))
        {
            return CreateDisconnectRequest(documentId, copy).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="revisionNumber">Revision number.</param>
        public NoContentAsyncResponse Delete(Guid documentId, long revisionNumber)
        {
            // Deletion is tied to a revision number, and both values are placed in the route.
            return CreateDeleteRequest(documentId, revisionNumber).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="revisionNumber">Revision number.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<NoContentAsyncResponse> DeleteAsync(Guid documentId, long revisionNumber, CancellationToken token = default(CancellationToken))
        {
            return CreateDeleteRequest(documentId, revisionNumber).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="revisionNumber">Revision number.</param>
        public NoContentAsyncResponse Undelete(Guid documentId, long revisionNumber)
        {
            // Undelete targets the same id and revision pair, but under the documents/deleted
            // route.
            return CreateUndeleteRequest(documentId, revisionNumber).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="revisionNumber">Revision number.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<NoContentAsyncResponse> UndeleteAsync(Guid documentId, long revisionNumber, CancellationToken token = default(CancellationToken))
        {
            return CreateUndeleteRequest(documentId, revisionNumber).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="revisionNumber">Revision number.</param>
        /// <param name="title">New title of the document.</param>
        public NoContentAsyncResponse Rename(Guid documentId, long revisionNumber, string title)
        {
            // Sends the new title in a JSON body rather than in the route.
            return CreateRenameRequest(documentId, revisionNumber, title).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="revisionNumber">Revision number.</param>
        /// <param name="title">New title of the document.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<NoContentAsyncResponse> RenameAsync(Guid documentId, long revisionNumber, string title, CancellationToken token = default(CancellationToken))
        {
            return CreateRenameRequest(documentId, revisionNumber, title).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="title">Title of the new document.</param>
        public DuplicateDocumentResponse Duplicate(Guid documentId, string title = null)
        {
            // A null title still produces a JSON body, holding a DocumentChangeSetDto whose Title
            // is null.
            return CreateDuplicateRequest(documentId, title).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="title">Title of the new document.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<DuplicateDocumentResponse> DuplicateAsync(Guid documentId, string title = null, CancellationToken token = default(CancellationToken))
        {
            return CreateDuplicateRequest(documentId, title).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="groupIds">Group identifiers.</param>
        /// <param name="publishToAllUsers">True to publish to all users.</param>
        public NoContentResponse AddPublicationGroups(Guid documentId, IEnumerable<string> groupIds, bool publishToAllUsers)
        {
            // Publication changes return NoContentResponse, which does not derive from
            // AsyncResponse and so cannot be passed to ProcessAsyncResponse.
            return CreateAddPublicationGroupsRequest(documentId, groupIds, publishToAllUsers).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="groupIds">Group identifiers.</param>
        /// <param name="publishToAllUsers">True to publish to all users.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<NoContentResponse> AddPublicationGroupsAsync(Guid documentId, IEnumerable<string> groupIds, bool publishToAllUsers, CancellationToken token = default(CancellationToken))
        {
            // Async twin of AddPublicationGroups, sharing the same request builder.
            return CreateAddPublicationGroupsRequest(documentId, groupIds, publishToAllUsers).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="groupIds">Group identifiers.</param>
        /// <param name="removeFromAllUsers">True to stop publishing a document to all users independently of the artificial group Everyone.</param>
        public NoContentResponse RemovePublicationGroups(Guid documentId, IEnumerable<string> groupIds, bool removeFromAllUsers)
        {
            // removeFromAllUsers is sent as the RemoveFromAllUsers field of
            // RemovePublicationGroupsDto.
            return CreateRemovePublicationGroupsRequest(documentId, groupIds, removeFromAllUsers).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="groupIds">Group identifiers.</param>
        /// <param name="removeFromAllUsers">True to stop publishing a document to all users independently of the artificial group Everyone.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<NoContentResponse> RemovePublicationGroupsAsync(Guid documentId, IEnumerable<string> groupIds, bool removeFromAllUsers, CancellationToken token = default(CancellationToken))
        {
            // Async twin of RemovePublicationGroups.
            return CreateRemovePublicationGroupsRequest(documentId, groupIds, removeFromAllUsers).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        public RepublishResponse Republish(Guid documentId)
        {
            // Republish sends no body; only the document id in the route identifies the target.
            return CreateRepublishRequest(documentId).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<RepublishResponse> RepublishAsync(Guid documentId, CancellationToken token = default(CancellationToken))
        {
            return CreateRepublishRequest(documentId).GetResponseAsync(token);
        }

        public ListDocumentKindsResponse ListDocumentKinds()
        {
            // Sends the "kinds" route with no values, unlike GetDocumentKinds, which adds a
            // culture.
            return CreateListDocumentKindsRequest().GetResponse();
        }
        public Task<ListDocumentKindsResponse> ListDocumentKindsAsync(CancellationToken token = default(CancellationToken))
        {
            return CreateListDocumentKindsRequest().GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        public CopyResponse Copy(Guid documentId)
        {
            // Copy posts an empty DocumentChangeSetDto body and returns the new id in
            // CopyResponse.
            return CreateCopyRequest(documentId).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<CopyResponse> CopyAsync(Guid documentId, CancellationToken token = default(CancellationToken))
        {
            return CreateCopyRequest(documentId).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        /// <param name="changeSet">Collection of metadata modifications.</param>
        public UpdateMetadataResponse UpdateDocumentMetadata(Guid documentId, CollectionChangeSetDto<DocumentMetadataItemDto> changeSet)
        {
            // The change set is sent as the JSON body of a PATCH; see CreateUpdateMetadataRequest.
            return CreateUpdateMetadataRequest(documentId, changeSet).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="changeSet">Collection of metadata modifications.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<UpdateMetadataResponse> UpdateDocumentMetadataAsync(Guid documentId, CollectionChangeSetDto<DocumentMetadataItemDto> changeSet, CancellationToken token = default(CancellationToken))
        {
            return CreateUpdateMetadataRequest(documentId, changeSet).GetResponseAsync(token);
        }

        /// <param name="documentId">Document identifier.</param>
        public GetMetadataResponse GetDocumentMetadata(Guid documentId)
        {
            // Reads metadata from the same route that UpdateDocumentMetadata patches, without
            // changing the method or adding a body.
            return CreateGetMetadataRequest(documentId).GetResponse();
        }
        /// <param name="documentId">Document identifier.</param>
        /// <param name="token">Cancellation token.</param>
        public Task<GetMetadataResponse> GetDocumentMetadataAsync(Guid documentId, CancellationToken token = default(CancellationToken))
        {
            return CreateGetMetadataRequest(documentId).GetResponseAsync(token);
        }

        /// <param name="asyncResponse">Initial async response.</param>
        /// <param name="millisecondsToWait">Maximum number of milliseconds to wait.</param>
        /// <param name="millisecondsToDelay">Milliseconds to delay each attempt.</param>
        public TAsyncResponse ProcessAsyncResponse<TAsyncResponse>(TAsyncResponse asyncResponse, int millisecondsToWait = -1, int millisecondsToDelay = 1_000) where TAsyncResponse : AsyncResponse
        {
            // Null is rejected up front because the next line reads its properties.
            if (asyncResponse is null)
                throw new ArgumentNullException(nameof(asyncResponse));
            // Polling happens only when the service accepted the work and gave a non-empty
            // Location. Any other response, including a finished one, is returned unchanged
            // without another request.
            if (asyncResponse.Accepted && !String.IsNullOrEmpty(asyncResponse.Location))
            {
                // Elapsed time is measured from here, so the time spent on the first request is
                // not counted against millisecondsToWait.
                var sw = Stopwatch.StartNew();
                using (Scope.Create(sw.Stop))
                {
                    // A negative millisecondsToWait, such as the default -1, means no time limit.
                    // Zero means no poll happens and the original Accepted response comes back.
                    // The budget is checked before each poll, not during the sleep. With 5000 and
                    // 1000 and instant replies, polls happen near 0, 1, 2, 3 and 4 seconds, and
                    // the loop exits after the sleep that reaches 5 seconds.
                    while (millisecondsToWait < 0 || sw.ElapsedMilliseconds < millisecondsToWait)
                    {
                        // Each poll uses the Location of the latest response, not the first one.
                        // The result is read as the same TAsyncResponse type, so the final outcome
                        // lands in the caller's response type.
                        asyncResponse = CreateRequest<TAsyncResponse>(asyncResponse.Location).GetResponse();
                        // A response that is no longer Accepted ends the loop and is returned
                        // without another sleep. If the budget expires first, the returned
                        // response is still Accepted, and callers need to check that.
                        if (!asyncResponse.Accepted)
                            break;
                        // Thread.Sleep blocks the calling thread for the whole delay between
                        // polls.
                        Thread.Sleep(millisecondsToDelay);
                    }
                }
            }
            // Returns either the original response or the last one polled.
            return asyncResponse;
        }
        /// <param name="asyncResponse">Initial async response.</param>
        /// <param name="millisecondsToWait">Maximum number of milliseconds to wait.</param>
        /// <param name="millisecondsToDelay">Milliseconds to delay each attempt.</param>
        /// <param name="token">Cancellation token.</param>
        public async Task<TAsyncResponse> ProcessAsyncResponseAsync<TAsyncResponse>(TAsyncResponse asyncResponse, int millisecondsToWait = -1, int millisecondsToDelay = 1_000, CancellationToken token = default(CancellationToken)) where  TAsyncResponse : AsyncResponse
        {
            // Same null guard as the synchronous version, thrown synchronously inside the async
            // method and so surfaced through the returned task.
            if (asyncResponse is null)
                throw new ArgumentNullException(nameof(asyncResponse));
            // Same rule as the synchronous version: polling starts only for an Accepted response
            // that has a non-empty Location.
            if (asyncResponse.Accepted && !String.IsNullOrEmpty(asyncResponse.Location))
            {
                var stopwatch = Stopwatch.StartNew();
                using (Scope.Create(stopwatch.Stop))
                {
                    // Same budget rule as the synchronous loop. Negative means unlimited, and the
                    // check runs before each poll.
                    while (millisecondsToWait < 0 || stopwatch.ElapsedMilliseconds < millisecondsToWait)
                    {
                        // The token is passed to each poll request. ConfigureAwait(false) lets the
                        // continuation run without the captured synchronization context.
                        asyncResponse = await CreateRequest<TAsyncResponse>(asyncResponse.Location).GetResponseAsync(token).ConfigureAwait(continueOnCapturedContext: false);
                        if (!asyncResponse.Accepted)
                            break;
                        // Waits synchronously on the token's handle. The delay ends early when the
                        // token is cancelled, but a thread is held for the wait rather than
                        // awaited.
                        token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(millisecondsToDelay));
                    }
                }
            }
            // As in the synchronous version, this may be a still-Accepted response if the time
            // budget ran out.
            return asyncResponse;
        }

        /// <summary>
        /// Base-class hook override that decorates each request passed to it with the same headers.
        /// </summary>
        protected override void OnRequestCreated(WebServiceRequestBase request)
        {
            // A fresh header collection is built per call, so requests never share or accumulate
            // each other's headers.
            var requestHeaders = new System.Net.WebHeaderCollection();
            // The auth version header is added unconditionally, even when no Authorization header
            // is configured.
            requestHeaders["x-lorvinix-auth-version"] = "1.0";
            if (m_authorizationHeader != null)
                requestHeaders["Authorization"] = m_authorizationHeader;
            // The headers are attached through WithAdditionalHeaders, so the collection built here
            // is not used after this call.
            request.WithAdditionalHeaders(requestHeaders);
        }
        /// <summary>
        /// Both facet lists are flattened to comma-separated strings, and null lists stay null. For
        /// example, facets ["kind","author"] becomes "kind,author", and one selected facet with
        /// Field "kind" and Value "sermon" becomes "kind:sermon". The bools isPublishedToEveryone
        /// and showDownloaded are not nullable, so a value is always supplied for them.
        /// </summary>
        private AutoWebServiceRequest<ListDocumentsResponse> CreateListDocumentsRequest(string userId = null, string groupId = null, bool isPublishedToEveryone = false, string show = null, string filter = null, string order = null, int? offset = null, int? limit = null, bool? includeMetadata = null, string culture = null, string kinds = null, bool showDownloaded = true, IReadOnlyList<string> facets = null, IReadOnlyList<SelectedFacetTermDto> selectedFacets = null)
        {
            // The anonymous object's property names are the names given to the service, so
            // renaming one changes the request.
            return CreateRequest<ListDocumentsResponse>("documents", new
            {
                userId,
                groupId,
                isPublishedToEveryone,
                show,
                filter,
                order,
                offset,
                limit,
                includeMetadata,
                culture,
                kinds,
                showDownloaded,
                facets = facets != null ? StringUtility.Join(facets, ",") : null,
                selectedFacets = selectedFacets != null ? StringUtility.Join(selectedFacets.Select(x => $"{x.Field}:{x.Value}"), ",") : null,
            });
        }
        /// <summary>
        /// impersonatedUserId appears both in the route template and as a value of the same name,
        /// which fills that placeholder.
        /// </summary>
        private AutoWebServiceRequest<ListDocumentsResponse> CreateListDocumentsAsAdminRequest(string impersonatedUserId, string targetUserId = null, string groupId = null, bool isPublishedToEveryone = false, string show = null, string filter = null, string order = null, int? offset = null, int? limit = null, bool? includeMetadata = null, string culture = null, string kinds = null)
        {
            // The "users/{impersonatedUserId}/documents" path scopes the listing to the
            // impersonated user.
            return CreateRequest<ListDocumentsResponse>("users/{impersonatedUserId}/documents", new
            {
                impersonatedUserId,
                targetUserId,
                groupId,
                isPublishedToEveryone,
                show,
                filter,
                order,
                offset,
                limit,
                includeMetadata,
                culture,
                kinds,
            });
        }
        /// <summary>
        /// Carries the same paging and filter values as the main listing but omits kinds,
        /// isPublishedToEveryone, showDownloaded and the facets.
        /// </summary>
        private AutoWebServiceRequest<ListDocumentsResponse> CreateListDeletedDocumentsRequest(string userId = null, string groupId = null, string show = null, string filter = null, string order = null, int? offset = null, int? limit = null, bool? includeMetadata = null, string culture = null)
        {
            return CreateRequest<ListDocumentsResponse>("documents/deleted", new
            {
                userId,
                groupId,
                show,
                filter,
                order,
                offset,
                limit,
                includeMetadata,
                culture,
            });
        }
        /// <summary>
        /// Every builder that takes a Guid converts it with ToLowerNoDashString before it fills the
        /// {documentId} placeholder, so all routes format ids the same way.
        /// </summary>
        private AutoWebServiceRequest<GetDocumentResponse> CreateGetDocumentRequest(Guid documentId, bool? includeMetadata = null, string culture = null)
        {
            return CreateRequest<GetDocumentResponse>("documents/{documentId}", new
            {
                documentId = documentId.ToLowerNoDashString(),
                includeMetadata,
                culture
            });
        }
        /// <summary>
        /// There is no route values object here. The DTO is serialized as JSON and the method is
        /// switched to POST.
        /// </summary>
        private AutoWebServiceRequest<GetDocumentsResponse> CreateGetDocumentsRequest(GetDocumentsRequestDto request)
        {
            return CreateRequest<GetDocumentsResponse>("documents/get")
                .WithJsonContent(request)
                .WithPostMethod();
        }
        /// <summary>
        /// The action placeholder is filled with the enum member's name in lower case via
        /// ToLowerInvariant. Renaming an enum member therefore changes the URL this request
        /// targets.
        /// </summary>
        private AutoWebServiceRequest<GetGroupsForDocumentActionResponse> CreateGetGroupsForDocumentActionRequest(Guid documentId, DocumentActionDto documentAction, int? offset, int? limit)
        {
            // Offset and limit have no placeholder in this route, unlike documentId and
            // documentAction.
            return CreateRequest<GetGroupsForDocumentActionResponse>("documents/{documentId}/actions/{documentAction}/groups", new
            {
                documentId = documentId.ToLowerNoDashString(),
                documentAction = documentAction.ToString().ToLowerInvariant(),
                offset,
                limit,
            });
        }
        /// <summary>
        /// Extends the groups route with a {groupId} segment, and groupId is sent as given.
        /// </summary>
        private AutoWebServiceRequest<GetGroupForDocumentActionResponse> CreateGetGroupForDocumentActionRequest(Guid documentId, DocumentActionDto documentAction, string groupId)
        {
            return CreateRequest<GetGroupForDocumentActionResponse>("documents/{documentId}/actions/{documentAction}/groups/{groupId}", new
            {
                documentId = documentId.ToLowerNoDashString(),
                documentAction = documentAction.ToString().ToLowerInvariant(),
                groupId
            });
        }
        /// <summary>
        /// Same values as CreateGetDocumentRequest, but under documents/deleted.
        /// </summary>
        private AutoWebServiceRequest<GetDocumentResponse> CreateGetDeletedDocumentRequest(Guid documentId, bool? includeMetadata = null, string culture = null)
        {
            return CreateRequest<GetDocumentResponse>("documents/deleted/{documentId}", new
            {
                documentId = documentId.ToLowerNoDashString(),
                includeMetadata,
                culture
            });
        }
        /// <summary>
        /// The revision number goes in the route while the group id travels in a
        /// DocumentChangeSetDto body on a POST.
        /// </summary>
        private AutoWebServiceRequest<NoContentAsyncResponse> CreateStartCollaborationRequest(Guid documentId, long revisionNumber, string groupId)
        {
            return CreateRequest<NoContentAsyncResponse>("documents/{documentId}/{revisionNumber}/collaboration/start", new
            {
                documentId = documentId.ToLowerNoDashString(),
                revisionNumber
            })
            .WithPostMethod()
            .WithJsonContent(new DocumentChangeSetDto
            {
                GroupId = groupId
            });
        }
        /// <summary>
        /// A POST with no body. The route alone carries the id and revision that identify which
        /// collaboration to end.
        /// </summary>
        private AutoWebServiceRequest<EndCollaborationResponse> CreateEndCollaborationRequest(Guid documentId, long revisionNumber)
        {
            return CreateRequest<EndCollaborationResponse>("documents/{documentId}/{revisionNumber}/collaboration/end", new
            {
                documentId = documentId.ToLowerNoDashString(),
                revisionNumber
            })
            .WithPostMethod();
        }
        /// <summary>
        /// A POST with no body, whose route contains only the document id.
        /// </summary>
        private AutoWebServiceRequest<NoContentAsyncResponse> CreateConnectRequest(Guid documentId)
        {
            return CreateRequest<NoContentAsyncResponse>("documents/{documentId}/collaboration/connect", new
            {
                documentId = documentId.ToLowerNoDashString()
            })
            .WithPostMethod();
        }
        /// <summary>
        /// copy has no placeholder in the route, while documentId fills its placeholder. The
        /// request is a POST with no JSON body.
        /// </summary>
        private AutoWebServiceRequest<DisconnectResponse> CreateDisconnectRequest(Guid documentId, bool? copy = null)
        {
            return CreateRequest<DisconnectResponse>("documents/{documentId}/collaboration/disconnect", new
            {
                documentId = documentId.ToLowerNoDashString(),
                copy
            })
            .WithPostMethod();
        }
        /// <summary>
        /// Deletion is a DELETE on the document's id and revision route.
        /// </summary>
        private AutoWebServiceRequest<NoContentAsyncResponse> CreateDeleteRequest(Guid documentId, long revisionNumber)
        {
            return CreateRequest<NoContentAsyncResponse>("documents/{documentId}/{revisionNumber}", new
            {
                documentId = documentId.ToLowerNoDashString(),
                revisionNumber
            })
            .WithDeleteMethod();
        }
        /// <summary>
        /// Undelete is also a DELETE, but against the document's id and revision under
        /// documents/deleted, so only the route prefix distinguishes it from CreateDeleteRequest.
        /// </summary>
        private AutoWebServiceRequest<NoContentAsyncResponse> CreateUndeleteRequest(Guid documentId, long revisionNumber)
        {
            return CreateRequest<NoContentAsyncResponse>("documents/deleted/{documentId}/{revisionNumber}", new
            {
                documentId = documentId.ToLowerNoDashString(),
                revisionNumber
            })
            .WithDeleteMethod();
        }
        /// <summary>
        /// The new title goes only in the body. The route carries the id and revision.
        /// </summary>
        private AutoWebServiceRequest<NoContentAsyncResponse> CreateRenameRequest(Guid documentId, long revisionNumber, string title)
        {
            return CreateRequest<NoContentAsyncResponse>("documents/{documentId}/{revisionNumber}/rename", new
            {
                documentId = documentId.ToLowerNoDashString(),
                revisionNumber
            })
            .WithJsonContent(new DocumentChangeSetDto
            {
                Title = title
            })
            .WithPostMethod();
        }
        /// <summary>
        /// No revision number is required here, unlike Rename, and the optional title travels in
        /// the body.
        /// </summary>
        private AutoWebServiceRequest<DuplicateDocumentResponse> CreateDuplicateRequest(Guid documentId, string title = null)
        {
            return CreateRequest<DuplicateDocumentResponse>("documents/{documentId}/duplicate", new
            {
                documentId = documentId.ToLowerNoDashString()
            })
            .WithJsonContent(new DocumentChangeSetDto
            {
                Title = title
            })
            .WithPostMethod();
        }
        /// <summary>
        /// EmptyIfNull turns a null groupIds into an empty collection, so the body always holds a
        /// list. ToReadOnlyCollection materializes the sequence before the request is built.
        /// </summary>
        private AutoWebServiceRequest<NoContentResponse> CreateAddPublicationGroupsRequest(Guid documentId, IEnumerable<string> groupIds, bool publishToAllUsers)
        {
            return CreateRequest<NoContentResponse>("documents/{documentId}/publication/groups/add", new
            {
                documentId = documentId.ToLowerNoDashString()
            })
            .WithJsonContent(new AddPublicationGroupsDto
            {
                GroupIds = EnumerableUtility.EmptyIfNull(groupIds).ToReadOnlyCollection(),
                AddToAllUsers = publishToAllUsers
            })
            .WithPostMethod();
        }
        /// <summary>
        /// Mirrors the add request, with the same null-to-empty handling, but fills
        /// RemovePublicationGroupsDto and posts to the remove route.
        /// </summary>
        private AutoWebServiceRequest<NoContentResponse> CreateRemovePublicationGroupsRequest(Guid documentId, IEnumerable<string> groupIds, bool removeFromAllUsers)
        {
            return CreateRequest<NoContentResponse>("documents/{documentId}/publication/groups/remove", new
            {
                documentId = documentId.ToLowerNoDashString()
            })
            .WithJsonContent(new RemovePublicationGroupsDto
            {
                GroupIds = EnumerableUtility.EmptyIfNull(groupIds).ToReadOnlyCollection(),
                RemoveFromAllUsers = removeFromAllUsers
            })
            .WithPostMethod();
        }
        /// <summary>
        /// A bodiless POST whose result comes back as a PublicationDto in RepublishResponse.
        /// </summary>
        private AutoWebServiceRequest<RepublishResponse> CreateRepublishRequest(Guid documentId)
        {
            return CreateRequest<RepublishResponse>("documents/{documentId}/publication/republish", new
            {
                documentId = documentId.ToLowerNoDashString()
            })
            .WithPostMethod();
        }
        /// <summary>
        /// The simplest builder: a fixed route with no values, body or method override.
        /// </summary>
        private AutoWebServiceRequest<ListDocumentKindsResponse> CreateListDocumentKindsRequest()
        {
            return CreateRequest<ListDocumentKindsResponse>("kinds");
        }
        /// <summary>
        /// Posts an empty DocumentChangeSetDto, so a JSON body is sent even though it sets no
        /// fields.
        /// </summary>
        private AutoWebServiceRequest<CopyResponse> CreateCopyRequest(Guid documentId)
        {
            return CreateRequest<CopyResponse>("documents/{documentId}/copy", new
            {
                documentId = documentId.ToLowerNoDashString()
            })
            .WithJsonContent(new DocumentChangeSetDto { })
            .WithPostMethod();
        }
        /// <summary>
        /// PATCH carries the caller's change set unchanged as JSON. Its contents are defined by
        /// CollectionChangeSetDto.
        /// </summary>
        private AutoWebServiceRequest<UpdateMetadataResponse> CreateUpdateMetadataRequest(Guid documentId, CollectionChangeSetDto<DocumentMetadataItemDto> changeSet)
        {
            return CreateRequest<UpdateMetadataResponse>("documents/{documentId}/metadata", new
            {
                documentId = documentId.ToLowerNoDashString()
            })
            .WithJsonContent(changeSet)
            .WithPatchMethod();
        }
        /// <summary>
        /// Shares its route with CreateUpdateMetadataRequest. Only the missing body and method
        /// override tell the two apart.
        /// </summary>
        private AutoWebServiceRequest<GetMetadataResponse> CreateGetMetadataRequest(Guid documentId)
        {
            return CreateRequest<GetMetadataResponse>("documents/{documentId}/metadata", new
            {
                documentId = documentId.ToLowerNoDashString()
            });
        }

        /// <summary>
        /// Returned only by GetDocumentKinds, and it exposes only the Ok property.
        /// </summary>
        public sealed class GetDocumentKindsResponse : LorvinixAuthenticationWebServiceResponse
        {
            public DocumentKindsDto Ok { get; set; }
        }

        /// <summary>
        /// Shared by GetDocument and GetDeletedDocument and their async twins. Ok holds the
        /// document and NotFound is a flag.
        /// </summary>
        public sealed class GetDocumentResponse : LorvinixAuthenticationWebServiceResponse
        {
            public DocumentDto Ok { get; set; }
            public bool NotFound { get; set; }
        }

        /// <summary>
        /// Result of the batched POST lookup. Ok holds a GetDocumentsResponseDto.
        /// </summary>
        public sealed class GetDocumentsResponse : LorvinixAuthenticationWebServiceResponse
        {
            public GetDocumentsResponseDto Ok { get; set; }
            public bool NotFound { get; set; }
        }

        /// <summary>
        /// The only group-listing result that also exposes BadRequest with a ServiceErrorDto.
        /// </summary>
        public sealed class GetGroupsForDocumentActionResponse : LorvinixAuthenticationWebServiceResponse
        {
            public GroupCollectionDto Ok { get; set; }
            public bool NotFound { get; set; }
            public ServiceErrorDto BadRequest { get; set; }
        }

        /// <summary>
        /// Single-group result with only Ok and NotFound, and no BadRequest property, unlike the
        /// list version.
        /// </summary>
        public sealed class GetGroupForDocumentActionResponse : LorvinixAuthenticationWebServiceResponse
        {
            public GroupDto Ok { get; set; }
            public bool NotFound { get; set; }
        }

        /// <summary>
        /// Not sealed and derived from AsyncResponse, so it can pass through ProcessAsyncResponse.
        /// It has both Ok and Created carrying a DocumentIdDto.
        /// </summary>
        public class EndCollaborationResponse : AsyncResponse
        {
            public DocumentIdDto Ok { get; set; }
            public DocumentIdDto Created { get; set; }
            public bool NoContent { get; set; }
            public ServiceErrorDto BadRequest { get; set; }
            public bool NotFound { get; set; }
            public bool Conflict { get; set; }
        }

        /// <summary>
        /// Derived from AsyncResponse. Created carries a DocumentIdDto.
        /// </summary>
        public class DisconnectResponse : AsyncResponse
        {
            public DocumentIdDto Created { get; set; }
            public bool NoContent { get; set; }
            public ServiceErrorDto BadRequest { get; set; }
            public bool NotFound { get; set; }
        }

        /// <summary>
        /// Returned by Republish. Ok carries the resulting PublicationDto.
        /// </summary>
        public sealed class RepublishResponse : LorvinixAuthenticationWebServiceResponse
        {
            public PublicationDto Ok { get; set; }
            public bool NotFound { get; set; }
            public ServiceErrorDto BadRequest { get; set; }
        }

        /// <summary>
        /// Both Ok and Created carry a DocumentIdDto. The type derives directly from the
        /// authentication response base, not from AsyncResponse.
        /// </summary>
        public sealed class CopyResponse : LorvinixAuthenticationWebServiceResponse
        {
            public DocumentIdDto Ok { get; set; }
            public DocumentIdDto Created { get; set; }
            public bool NotFound { get; set; }
            public ServiceErrorDto BadRequest { get; set; }
        }

        /// <summary>
        /// Shared by the normal, admin and deleted listings, so one type covers all three routes.
        /// It is the only response here that exposes both BadRequest and Forbidden.
        /// </summary>
        public sealed class ListDocumentsResponse : LorvinixAuthenticationWebServiceResponse
        {
            public ListDocumentsResultDto Ok { get; set; }
            public bool NotFound { get; set; }
            public ServiceErrorDto BadRequest { get; set; }
            public bool Forbidden { get; set; }
        }

        /// <summary>
        /// Returned by ListDocumentKinds. Ok holds a ListDocumentKindsResultDto.
        /// </summary>
        public sealed class ListDocumentKindsResponse : LorvinixAuthenticationWebServiceResponse
        {
            public ListDocumentKindsResultDto Ok { get; set; }
            public bool NotFound { get; set; }
        }

        /// <summary>
        /// Sealed but still derived from AsyncResponse, so Duplicate results can be polled.
        /// </summary>
        public sealed class DuplicateDocumentResponse : AsyncResponse
        {
            public DocumentIdDto Created { get; set; }
            public bool NotFound { get; set; }
        }

        /// <summary>
        /// Status-style result for the publication group calls. It derives directly from the
        /// authentication response base and carries no Accepted or Location.
        /// </summary>
        public sealed class NoContentResponse : LorvinixAuthenticationWebServiceResponse
        {
            public bool NoContent { get; set; }
            public ServiceErrorDto BadRequest { get; set; }
            public bool NotFound { get; set; }
            public bool Conflict { get; set; }
        }

        /// <summary>
        /// PATCH result. Ok returns the metadata collection, and Forbidden is exposed alongside
        /// BadRequest.
        /// </summary>
        public sealed class UpdateMetadataResponse : LorvinixAuthenticationWebServiceResponse
        {
            public DocumentMetadataCollectionDto Ok { get; set; }
            public ServiceErrorDto BadRequest { get; set; }
            public bool Forbidden { get; set; }
        }

        /// <summary>
        /// Read result with the same Ok type as the update but with NotFound instead of Forbidden.
        /// </summary>
        public sealed class GetMetadataResponse : LorvinixAuthenticationWebServiceResponse
        {
            public DocumentMetadataCollectionDto Ok { get; set; }
            public ServiceErrorDto BadRequest { get; set; }
            public bool NotFound { get; set; }
        }
        
        /// <summary>
        /// Accepted and Location are the two values the polling loops read: polling continues only
        /// while Accepted is true, and each poll requests the latest Location.
        /// </summary>
        public abstract class AsyncResponse : LorvinixAuthenticationWebServiceResponse
        {
            public bool Accepted { get; set; }
            public string Location { get; set; }
        }

        /// <summary>
        /// Shared by StartCollaboration, Connect, Delete, Undelete and Rename, so each of them can
        /// be polled through ProcessAsyncResponse.
        /// </summary>
        public class NoContentAsyncResponse : AsyncResponse
        {
            public bool NoContent { get; set; }
            public ServiceErrorDto BadRequest { get; set; }
            public bool NotFound { get; set; }
            public bool Conflict { get; set; }
        }

        /// <summary>
        /// Set once in the constructor and read by OnRequestCreated for every request. Null means
        /// no Authorization header is added.
        /// </summary>
        private readonly string m_authorizationHeader;
    }
}
