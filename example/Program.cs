// Lists the document kinds and the documents of a document-sharing service.
// Usage: dotnet run --project example -- BASE_URI [AUTHORIZATION]
using System;
using Libronix.Utility.Json.Web;
using Lorvinix.DocumentSharing.Client;

var client = new DocumentSharingClient(new Uri(args[0]), new JsonWebServiceClientSettings(), args.Length > 1 ? args[1] : null);

Console.WriteLine("Kinds: " + string.Join(", ", client.ListDocumentKinds().Ok.Kinds));
foreach (var document in client.ListDocuments().Ok.Documents)
    Console.WriteLine($"{document.DocumentId}  {document.Title}  (revision {document.RevisionNumber})");
