// Merges one record into the document with the same id in this partition (creating it when absent) and returns the result.
function spSyncData(content) {
    var context = getContext();
    var collection = context.getCollection();
    var response = context.getResponse();
    var query = { query: 'SELECT * FROM c WHERE c.id = @id', parameters: [{ name: '@id', value: content.id }] };
    var accepted = collection.queryDocuments(collection.getSelfLink(), query, {}, function (err, docs) {
        if (err) throw err;
        var doc = docs.length > 0 ? docs[0] : {};
        for (var key in content) {
            doc[key] = content[key];
        }
        var saved = collection.upsertDocument(collection.getSelfLink(), doc, {}, function (err2, result) {
            if (err2) throw err2;
            response.setBody(result);
        });
        if (!saved) throw new Error('spSyncData: upsert was not accepted');
    });
    if (!accepted) throw new Error('spSyncData: query was not accepted');
}
