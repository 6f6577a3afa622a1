// Merges each record of the list into the document with the same id in this partition, one after another; returns the count merged.
function spSyncBulkData(contents) {
    var context = getContext();
    var collection = context.getCollection();
    var response = context.getResponse();
    var count = 0;
    mergeNext();

    function mergeNext() {
        if (count >= contents.length) {
            response.setBody(String(count));
            return;
        }
        var content = contents[count];
        var query = { query: 'SELECT * FROM c WHERE c.id = @id', parameters: [{ name: '@id', value: content.id }] };
        var accepted = collection.queryDocuments(collection.getSelfLink(), query, {}, function (err, docs) {
            if (err) throw err;
            var doc = docs.length > 0 ? docs[0] : {};
            for (var key in content) {
                doc[key] = content[key];
            }
            var saved = collection.upsertDocument(collection.getSelfLink(), doc, {}, function (err2) {
                if (err2) throw err2;
                count++;
                mergeNext();
            });
            if (!saved) throw new Error('spSyncBulkData: upsert was not accepted after ' + count + ' records');
        });
        if (!accepted) throw new Error('spSyncBulkData: query was not accepted after ' + count + ' records');
    }
}
