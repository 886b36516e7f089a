using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    /// <summary>
    /// Product catalogue of the shop signed in: downloaded from the backend,
    /// kept on disk per shop, searched locally. The lists are never changed in
    /// place: a sync or a merge builds new ones and swaps them in, so a reader
    /// on the UI thread always walks a complete list.
    /// </summary>
    internal static class Catalog
    {
        /// <summary>
        /// Page size for the download. A page shorter than this is taken as the last one.
        /// </summary>
        private const int Strip = 100;
        private static readonly object saveLock = new object();

        /// <summary>
        /// The references are replaced whole and never edited, and volatile makes a swap seen at
        /// once by other threads.
        /// </summary>
        private static volatile List<Product> products = new List<Product>();
        private static volatile List<KeyValuePair<string, string>> categories = new List<KeyValuePair<string, string>>();

        public static List<Product> Products
        {
            get { return products; }
        }

        // Id/name pairs; the first, with an empty id, means all.
        public static List<KeyValuePair<string, string>> Categories
        {
            get { return categories; }
        }

        // What the cache file holds.
        private sealed class CacheFile
        {
            public List<Product> Products = new List<Product>();
            public List<KeyValuePair<string, string>> Categories = new List<KeyValuePair<string, string>>();
        }

        public static void LoadLocal()
        {
            // CatalogPath is a full path under AppState.Dir; Read combines it as is.
            CacheFile cache = AppState.Read<CacheFile>(AppState.CatalogPath());
            // A missing or unreadable cache file gives empty lists, which replace whatever was
            // loaded.
            List<Product> list = new List<Product>();
            List<KeyValuePair<string, string>> cats = new List<KeyValuePair<string, string>>();
            if (cache != null)
            {
                if (cache.Products != null)
                    foreach (Product p in cache.Products)
                    {
                        if (p == null) continue;
                        // Cached entries without initials get them from the title, so initial
                        // search works for them.
                        if (string.IsNullOrEmpty(p.Initials)) p.Initials = Pinyin.Initials(p.Title);
                        list.Add(p);
                    }
                if (cache.Categories != null) cats.AddRange(cache.Categories);
            }
            products = list;
            categories = cats;
        }

        // Downloads every product page by page and the categories, then swaps them in.
        public static void Sync(Action<string> progress)
        {
            List<Product> list = new List<Product>();
            // The loop ends on an empty or short page. A failed page throws before the swap below,
            // so the previous lists stay in use.
            for (int page = 1; ; page++)
            {
                if (progress != null) progress(string.Format(Lang.T("win_sync_page"), page));
                var f = PosClient.ShopFields();
                f["page"] = page.ToString(CultureInfo.InvariantCulture);
                f["strip"] = Strip.ToString(CultureInfo.InvariantCulture);
                JObject jo = PosClient.PostForm("api/Supermarket/goodsList", f);
                if (!PosClient.Ok(jo)) throw new ApiException(PosClient.Msg(jo));

                JArray rows = Rows(jo["data"]);
                if (rows == null || rows.Count == 0) break;
                foreach (JToken t in rows)
                {
                    Product p = FromRow(t as JObject);
                    if (p != null) list.Add(p);
                }
                if (rows.Count < Strip) break;
            }

            JObject cj = PosClient.PostForm("api/Supermarket/goodsCategory", PosClient.ShopFields());
            if (!PosClient.Ok(cj)) throw new ApiException(PosClient.Msg(cj));
            List<KeyValuePair<string, string>> cats = new List<KeyValuePair<string, string>>();
            // The first entry has an empty id and stands for all categories.
            cats.Add(new KeyValuePair<string, string>("", Lang.T("all")));
            JArray crows = Rows(cj["data"]);
            if (crows != null)
                foreach (JToken t in crows)
                {
                    string id = PosClient.Str(t, "id");
                    // Categories without an id are skipped.
                    if (id.Length == 0) continue;
                    cats.Add(new KeyValuePair<string, string>(id, PosClient.Str(t, "name")));
                }

            // Sync and Merge swap and save under the same lock, so their cache writes do not
            // interleave.
            lock (saveLock)
            {
                products = list;
                categories = cats;
                Save();
            }
        }

        // Products whose Sn, Barcode or GoodsSn equals the code: the variants of one code.
        public static List<Product> FindAll(string code)
        {
            List<Product> hits = new List<Product>();
            code = (code ?? "").Trim();
            if (code.Length == 0) return hits;
            foreach (Product p in products)
            {
                // Matching is exact on the trimmed value and ignores case, and all three fields
                // are checked.
                if (Same(p.Sn, code) || Same(p.Barcode, code) || Same(p.GoodsSn, code)) hits.Add(p);
            }
            return hits;
        }

        public static Product FindCode(string code)
        {
            List<Product> hits = FindAll(code);
            // Only the first hit in catalogue order is returned.
            return hits.Count > 0 ? hits[0] : null;
        }

        // Products of a category ("" is all) whose title, initials or scan code contain the text.
        public static List<Product> Filter(string categoryId, string text)
        {
            List<Product> hits = new List<Product>();
            categoryId = (categoryId ?? "").Trim();
            text = (text ?? "").Trim();
            foreach (Product p in products)
            {
                if (categoryId.Length > 0 && !InCategory(p, categoryId)) continue;
                // Text matches as a case-insensitive substring of the title, initials or scan
                // code.
                if (text.Length > 0 && !Contains(p.Title, text) && !Contains(p.Initials, text) && !Contains(p.ScanCode, text)) continue;
                hits.Add(p);
            }
            return hits;
        }

        // Asks the backend for the products of a code the local catalogue lacks.
        public static List<Product> FetchCode(string code)
        {
            List<Product> found = new List<Product>();
            code = (code ?? "").Trim();
            if (code.Length == 0) return found;
            var f = PosClient.ShopFields();
            f["code"] = code;
            JObject jo = PosClient.PostForm("api/Supermarket/goodsByCode", f);
            if (!PosClient.Ok(jo)) throw new ApiException(PosClient.Msg(jo));
            JArray rows = Rows(jo["data"]);
            if (rows == null) return found;
            foreach (JToken t in rows)
            {
                Product p = FromRow(t as JObject);
                if (p != null) found.Add(p);
            }
            return found;
        }

        // Adds or replaces (same Id) the products and saves the cache.
        public static void Merge(List<Product> items)
        {
            // A null or empty list changes nothing and does not save.
            if (items == null || items.Count == 0) return;
            lock (saveLock)
            {
                List<Product> list = new List<Product>(products);
                foreach (Product p in items)
                {
                    if (p == null) continue;
                    int at = -1;
                    // A product without an Id is always appended, never replaced.
                    if (!string.IsNullOrEmpty(p.Id))
                        at = list.FindIndex(delegate(Product q) { return q.Id == p.Id; });
                    if (at >= 0) list[at] = p;
                    else list.Add(p);
                }
                products = list;
                Save();
            }
        }

        private static void Save()
        {
            try
            {
                CacheFile cache = new CacheFile();
                // Both callers hold saveLock, so this writes the lists just swapped in.
                cache.Products = products;
                cache.Categories = categories;
                AppState.Write(AppState.CatalogPath(), cache);
            }
            catch (Exception ex)
            {
                // The catalogue in memory is still good; only the next start has to sync again.
                AppState.Log("catalog save " + ex.Message);
            }
        }

        // The row list of a response: data.data, or data itself when it is a list.
        private static JArray Rows(JToken data)
        {
            JArray arr = data as JArray;
            if (arr != null) return arr;
            JObject jo = data as JObject;
            return jo == null ? null : jo["data"] as JArray;
        }

        private static Product FromRow(JObject row)
        {
            if (row == null) return null;
            Product p = new Product();
            p.Id = PosClient.Str(row, "id");
            p.GoodsId = PosClient.Str(row, "goods_id", "id");
            p.SkuId = PosClient.Str(row, "goods_sku_price_id", "ggspid");
            p.Title = PosClient.Str(row, "title");
            p.Price = PosClient.Str(row, "price", "ggprice");
            // A missing price becomes "0.00".
            if (p.Price.Length == 0) p.Price = "0.00";
            p.Sn = PosClient.Str(row, "sn", "barcode");
            p.Barcode = PosClient.Str(row, "barcode");
            p.GoodsSn = PosClient.Str(row, "goods_sn");
            p.CategoryIds = PosClient.Str(row, "category_ids");
            p.Unit = PosClient.Str(row, "unit");
            p.OnlineType = PosClient.Str(row, "online_type");
            if (p.OnlineType.Length == 0) p.OnlineType = "normal";
            p.SkuText = PosClient.Str(row, "goods_sku_text");
            p.ImageUrl = PosClient.Str(row, "image");
            // TryParse leaves Stock at 0 when the value is missing or not a whole number.
            int.TryParse(PosClient.Str(row, "stock"), out p.Stock);
            string variant = PosClient.Str(row, "is_variant");
            // Only "1" or "true" in any case marks a variant.
            p.Variant = variant == "1" || string.Equals(variant, "true", StringComparison.OrdinalIgnoreCase);
            p.Initials = Pinyin.Initials(p.Title);
            return p;
        }

        private static bool InCategory(Product p, string categoryId)
        {
            if (string.IsNullOrEmpty(p.CategoryIds)) return false;
            foreach (string id in p.CategoryIds.Split(','))
                if (id.Trim() == categoryId) return true;
            return false;
        }

        private static bool Same(string value, string code)
        {
            return !string.IsNullOrEmpty(value) && string.Equals(value.Trim(), code, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(string value, string text)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
