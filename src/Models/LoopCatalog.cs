/*
 * Fetches the active loops from Firestore's runQuery endpoint, turns each returned document into a
 * Loop record, and publishes the list through Loops plus an Id index. Callers use the single
 * Shared instance, call FetchAsync, and listen to Changed, which fires once when loading starts
 * and once when it ends, whether or not the fetch succeeded. FreeLoops and LoopsBySeason are
 * recomputed from Loops on every access. GateLoopById falls back to the on-disk snapshot only
 * while no live loops are loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using DORDEDOR.Auth;
using DORDEDOR.Cache;

namespace DORDEDOR.Models
{
    // Pulls the active loops from Firestore via the REST API, authenticated
    // with the member's Firebase ID token. A failed fetch is logged and
    // leaves the current catalog in place.
    public class LoopCatalog
    {
        public static readonly LoopCatalog Shared = new();
        /// <summary>
        /// One HttpClient is reused for every fetch instead of a new one per request.
        /// </summary>
        private static readonly HttpClient Http = new();

        /// <summary>
        /// Starts empty and is replaced as a whole by each successful fetch, so readers never see a
        /// half-built list.
        /// </summary>
        public IReadOnlyList<Loop> Loops { get; private set; } = Array.Empty<Loop>();
        public bool IsLoading { get; private set; }
        public event Action? Changed;

        public IEnumerable<Loop> FreeLoops => Loops.Where(l => l.Free);
        /// <summary>
        /// Example: an unseasoned loop with sortOrder 1 and two "Winter" loops, a paid one with 3
        /// and a free one with 5. The first goes under "Other" with minimum 1, Winter has minimum
        /// 3, so the result is Other [1], then Winter [5, 3], because free loops come first inside
        /// a season. Equal minimums are ordered by season name.
        /// </summary>
        public List<(string Season, List<Loop> Loops)> LoopsBySeason =>
            Loops.GroupBy(l => string.IsNullOrEmpty(l.Season) ? "Other" : l.Season)
                 .Select(g => (g.Key, g.OrderBy(l => l.Free ? 0 : 1)
                                       .ThenBy(l => l.SortOrder).ToList()))
                 .OrderBy(g => g.Item2.Min(l => l.SortOrder))
                 .ThenBy(g => g.Key, StringComparer.Ordinal)
                 .ToList();

        private Dictionary<string, Loop> _loopIndex = new();   // Id → Loop, rebuilt on fetch

        // valid-loops cache: last good catalog, written after every successful
        // fetch. A legitimately empty catalog keeps the previous one instead of
        // bricking the app.
        private readonly CatalogAccessSnapshot _access = new(
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DORDEDOR", "catalog-access.json"));

        /// <summary>
        /// Consults only the index built by the last successful fetch, never the snapshot.
        /// </summary>
        public Loop? LoopById(string id) =>
            _loopIndex.TryGetValue(id, out var loop) ? loop : null;

        // access-first gate lookup: live catalog first, else the cached snapshot
        // when no live catalog is loaded.
        public Loop? GateLoopById(string id) =>
            LoopById(id) ?? (Loops.Count == 0 ? _access.Find(id) : null);

        public async Task FetchAsync()
        {
            // Raising Changed here lets listeners show the loading state before the network call
            // starts.
            IsLoading = true;
            Changed?.Invoke();
            try
            {
                // A token failure throws into the catch below, like any other fetch error.
                var token = await AuthManager.Shared.GetIdTokenAsync();
                var endpoint = DORDEDOR.Services.BackendUrl.Resolve(
                    "https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents:runQuery");
                // Only documents with active equal to true are requested, sorted by sortOrder and
                // capped at 500.
                var body = new
                {
                    structuredQuery = new
                    {
                        from = new[] { new { collectionId = "loops" } },
                        where = new { fieldFilter = new { field = new { fieldPath = "active" }, op = "EQUAL", value = new { booleanValue = true } } },
                        orderBy = new[] { new { field = new { fieldPath = "sortOrder" }, direction = "ASCENDING" } },
                        limit = 500
                    }
                };
                var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                request.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");

                var response = await Http.SendAsync(request);
                // A non-success status throws here, so nothing below replaces the catalog.
                response.EnsureSuccessStatusCode();
                var results = await response.Content.ReadFromJsonAsync<JsonElement>();

                var loops = new List<Loop>();
                foreach (var result in results.EnumerateArray())
                {
                    // Query results that carry no document, such as an entry holding only a read
                    // time, are skipped.
                    if (!result.TryGetProperty("document", out var docElement)) continue;
                    // A document without a fields object makes GetProperty throw, which aborts the
                    // whole fetch rather than just this loop.
                    var fields = docElement.GetProperty("fields");
                    // The Id is the last segment of the document's resource name, e.g.
                    // ".../documents/loops/abc" gives "abc".
                    var id = docElement.GetProperty("name").GetString()!.Split('/').Last();
                    // Loops missing a title or thumbnail are skipped; every other field is
                    // optional.
                    if (!fields.TryGetProperty("title", out var titleField)) continue;
                    var title = titleField.GetProperty("stringValue").GetString()!;
                    if (!fields.TryGetProperty("thumbnailUrl", out var thumbField)) continue;
                    var thumb = thumbField.GetProperty("stringValue").GetString()!;
                    var free = fields.TryGetProperty("free", out var freeField)
                               && freeField.TryGetProperty("booleanValue", out var freeBool)
                               && freeBool.GetBoolean();
                    int sortOrder = 0;
                    if (fields.TryGetProperty("sortOrder", out var soField) && soField.TryGetProperty("integerValue", out var soInt))
                    {
                        // Firestore's REST encoding sends integerValue as a string such as "12",
                        // so both a number and a string are accepted; text that won't parse gives
                        // 0.
                        sortOrder = soInt.ValueKind == JsonValueKind.Number
                            ? soInt.GetInt32()
                            : (int.TryParse(soInt.GetString(), out var parsed) ? parsed : 0);
                    }
                    // A missing version stays 1, but a present one that won't parse becomes 0.
                    int version = 1;
                    if (fields.TryGetProperty("version", out var verField) && verField.TryGetProperty("integerValue", out var verInt))
                    {
                        version = verInt.ValueKind == JsonValueKind.Number
                            ? verInt.GetInt32()
                            : (int.TryParse(verInt.GetString(), out var parsed) ? parsed : 0);
                    }
                    var tags = new List<string>();
                    if (fields.TryGetProperty("tags", out var tagsField)
                        && tagsField.TryGetProperty("arrayValue", out var tagsArray)
                        && tagsArray.TryGetProperty("values", out var values))
                    {
                        // Array entries that are not strings are silently dropped.
                        foreach (var v in values.EnumerateArray())
                            if (v.TryGetProperty("stringValue", out var str)) tags.Add(str.GetString()!);
                    }
                    var season = "";
                    if (fields.TryGetProperty("season", out var sField)
                        && sField.TryGetProperty("stringValue", out var sStr))
                        season = sStr.GetString() ?? "";
                    string? previewUrl = null;
                    if (fields.TryGetProperty("previewUrl", out var prevField)
                        && prevField.TryGetProperty("stringValue", out var prevStr))
                        previewUrl = prevStr.GetString();
                    string? previewHdUrl = null;
                    if (fields.TryGetProperty("previewHdUrl", out var prevHdField)
                        && prevHdField.TryGetProperty("stringValue", out var prevHdStr))
                        previewHdUrl = prevHdStr.GetString();
                    string? heroStillUrl = null;
                    if (fields.TryGetProperty("heroStillUrl", out var heroField)
                        && heroField.TryGetProperty("stringValue", out var heroStr))
                        heroStillUrl = heroStr.GetString();
                    string? stripePriceId = null;
                    if (fields.TryGetProperty("stripePriceId", out var spField)
                        && spField.TryGetProperty("stringValue", out var spStr))
                        stripePriceId = spStr.GetString();
                    string? permanentVideoUrl = null;
                    if (fields.TryGetProperty("permanentVideoUrl", out var pvField)
                        && pvField.TryGetProperty("stringValue", out var pvStr))
                        permanentVideoUrl = pvStr.GetString();
                    IReadOnlyDictionary<string, string>? videoUrls = null;
                    if (fields.TryGetProperty("videoUrls", out var vuField)
                        && vuField.TryGetProperty("mapValue", out var vuMap)
                        && vuMap.TryGetProperty("fields", out var vuFields))
                    {
                        var map = new Dictionary<string, string>();
                        // Empty or non-string URLs are dropped, and a map left empty stays null,
                        // so VariantForLargestDisplay then returns null for every height.
                        foreach (var entry in vuFields.EnumerateObject())
                            if (entry.Value.TryGetProperty("stringValue", out var urlEl)
                                && urlEl.GetString() is { Length: > 0 } u)
                                map[entry.Name] = u;
                        if (map.Count > 0) videoUrls = map;
                    }
                    loops.Add(new Loop(id, title, thumb, free, tags, sortOrder, version, season, previewUrl, stripePriceId, previewHdUrl, heroStillUrl, permanentVideoUrl, videoUrls));
                }

                // The list is assigned before the index is built, so both refer to the same
                // records.
                Loops = loops;
                // A duplicate Id makes ToDictionary throw into the catch, skipping the snapshot
                // save and Reconcile.
                _loopIndex = loops.ToDictionary(l => l.Id);
                if (loops.Count > 0) _access.Save(loops);   // snapshot the good catalog only
                // The cache is reconciled against the freshly fetched list only after a successful
                // parse.
                CacheManager.Shared.Reconcile(Loops);
            }
            catch (Exception exception)
            {
                // Only the message is logged; the exception is swallowed so the loading flags
                // below still reset.
                Console.Error.WriteLine($"[Catalog] fetch failed: {exception.Message}");
            }
            // Reached on success and failure alike, so listeners always get a second Changed with
            // IsLoading false.
            IsLoading = false;
            Changed?.Invoke();
        }
    }
}
