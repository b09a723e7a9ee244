// Stand-in for the backend's C# client library (REST part): [Table]/[Column]/[PrimaryKey] models and the
// From<T>() query builder, sent as PostgREST requests to {url}/rest/v1. Only the members the app calls.
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Postgrest.Attributes;
using Postgrest.Constants;
using Postgrest.Models;
using Postgrest.Responses;

namespace Postgrest.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute(string name) : Attribute { public string Name { get; } = name; }

    /// <summary>
    /// The real attribute takes a null-value handling setting as its second argument and also has
    /// an ignore-on-update flag, whereas here the second argument is ignoreOnInsert and
    /// Update(model) always sends every column.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute(string columnName, bool ignoreOnInsert = false) : Attribute
    {
        public string ColumnName { get; } = columnName;
        public bool IgnoreOnInsert { get; } = ignoreOnInsert;
    }

    /// <summary>
    /// Takes only the column name, whereas the real attribute also has a flag that decides whether
    /// the key is sent on insert.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute(string columnName) : Attribute { public string ColumnName { get; } = columnName; }
}

namespace Postgrest.Models
{
    /// <summary>
    /// Empty here, whereas in the real library models also get their own Update and Delete calls
    /// from this class.
    /// </summary>
    public abstract class BaseModel { }
}

namespace Postgrest.Constants
{
    public enum Operator { Equals, Is, In, Like, LessThan, LessThanOrEqual, GreaterThan }
    public enum Ordering { Ascending, Descending }
}

namespace Postgrest.Responses
{
    public class ModeledResponse<T>(List<T> models)
    {
        public List<T> Models { get; } = models;
    }
}

namespace Postgrest
{
    public class QueryOptions
    {
        public enum ReturnType { Representation, Minimal }
        public ReturnType Returning { get; set; } = ReturnType.Representation;
    }

    /// <summary>A non-2xx answer of the REST API; Message is the response body.</summary>
    public class PostgrestException(string message) : Exception(message);

    /// <summary>Where and as whom requests go (shared by the query builders of one client).</summary>
    internal sealed class RestConnection(string url, string apiKey, Func<string?> token, HttpClient http)
    {
        public string Url { get; } = url.TrimEnd('/');
        public string ApiKey { get; } = apiKey;

        public async Task<string> SendAsync(HttpMethod method, string pathAndQuery, JsonNode? body, string? prefer)
        {
            using var req = new HttpRequestMessage(method, Url + pathAndQuery);
            req.Headers.Add("apikey", ApiKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token() ?? ApiKey);
            if (prefer != null) req.Headers.Add("Prefer", prefer);
            if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var resp = await http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) throw new PostgrestException(text);
            return text;
        }
    }

    /// <summary>Maps model properties to JSON columns through their [Column]/[PrimaryKey] attributes.</summary>
    internal static class ModelMap
    {
        internal sealed record Col(string Name, PropertyInfo Prop, bool IsKey, bool IgnoreOnInsert);
        internal sealed record Info(string Table, Col[] Cols);
        private static readonly ConcurrentDictionary<Type, Info> Cache = new();

        public static Info Of(Type t) => Cache.GetOrAdd(t, type => new Info(
            type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name,
            type.GetProperties().Select(p =>
                p.GetCustomAttribute<PrimaryKeyAttribute>() is { } pk ? new Col(pk.ColumnName, p, true, false)
                : p.GetCustomAttribute<ColumnAttribute>() is { } c ? new Col(c.ColumnName, p, false, c.IgnoreOnInsert)
                : null).OfType<Col>().ToArray()));

        public static string ColumnOf(Type t, MemberInfo member) =>
            Of(t).Cols.FirstOrDefault(c => c.Prop.Name == member.Name)?.Name
            ?? throw new ArgumentException($"{member.Name} has no [Column]");

        /// <summary>insert: PK only when non-empty; insert and upsert skip ignoreOnInsert columns.</summary>
        public static JsonObject ToJson(object model, bool insert, bool upsert)
        {
            var o = new JsonObject();
            foreach (var c in Of(model.GetType()).Cols)
            {
                var v = c.Prop.GetValue(model);
                if ((insert || upsert) && c.IgnoreOnInsert) continue;
                // The real client leaves a primary key out of inserts unless its attribute asks
                // for it, whereas this stub sends any key that is not null or empty.
                if (insert && c.IsKey && (v == null || v is string { Length: 0 })) continue;
                o[c.Name] = ToNode(v);
            }
            return o;
        }

        public static JsonNode? ToNode(object? v) => v switch
        {
            null => null,
            DateTime d => JsonValue.Create(d.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)),
            _ => JsonSerializer.SerializeToNode(v, v.GetType()),
        };

        public static T FromJson<T>(JsonObject o) where T : new()
        {
            var m = new T();
            foreach (var c in Of(typeof(T)).Cols)
                if (o.TryGetPropertyValue(c.Name, out var n))
                    c.Prop.SetValue(m, FromNode(n, c.Prop.PropertyType));
            return m;
        }

        private static readonly JsonSerializerOptions Lenient = new() { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString };

        private static object? FromNode(JsonNode? n, Type t)
        {
            var u = Nullable.GetUnderlyingType(t);
            if (n == null) return u != null || !t.IsValueType ? null : Activator.CreateInstance(t);
            var target = u ?? t;
            if (target == typeof(string))
                return n is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : n.ToJsonString();
            if (target == typeof(DateTime))
                return DateTime.Parse(n.GetValue<string>(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return n.Deserialize(target, Lenient);
        }

        public static List<T> ListFrom<T>(string text) where T : new()
        {
            if (string.IsNullOrWhiteSpace(text)) return new();
            return JsonNode.Parse(text) switch
            {
                JsonArray a => a.OfType<JsonObject>().Select(FromJson<T>).ToList(),
                JsonObject o => new() { FromJson<T>(o) },
                _ => new(),
            };
        }
    }

    /// <summary>The query builder returned by Client.From&lt;T&gt;(); each call adds to this request.</summary>
    public class Table<T> where T : BaseModel, new()
    {
        private readonly RestConnection _conn;
        private readonly List<string> _filters = new();
        private readonly List<string> _orders = new();
        private readonly JsonObject _sets = new();
        private string _select = "*";
        private int? _limit, _offset;

        internal Table(RestConnection conn) => _conn = conn;

        private static string TableName => ModelMap.Of(typeof(T)).Table;

        private static string Op(Operator op) => op switch
        {
            Operator.Equals => "eq", Operator.Is => "is", Operator.In => "in", Operator.Like => "like",
            Operator.LessThan => "lt", Operator.LessThanOrEqual => "lte", Operator.GreaterThan => "gt",
            _ => throw new ArgumentOutOfRangeException(nameof(op)),
        };

        private static string Text(object? v) => v switch
        {
            null => "null",
            bool b => b ? "true" : "false",
            DateTime d => d.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString() ?? "",
        };

        private static string Quoted(object? v)
        {
            var s = Text(v);
            return s.IndexOfAny(",()\" \\".ToCharArray()) < 0 ? s : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string Value(Operator op, object? value) => op switch
        {
            Operator.In when value is System.Collections.IEnumerable e and not string =>
                "(" + string.Join(",", e.Cast<object?>().Select(Quoted)) + ")",
            Operator.Like => Text(value).Replace('%', '*'),
            _ => Text(value),
        };

        public Table<T> Filter(string columnName, Operator op, object value)
        {
            _filters.Add(columnName + "=" + Uri.EscapeDataString(Op(op) + "." + Value(op, value)));
            return this;
        }

        public Table<T> Not(string columnName, Operator op, string value)
        {
            _filters.Add(columnName + "=" + Uri.EscapeDataString("not." + Op(op) + "." + Value(op, value)));
            return this;
        }

        public Table<T> Select(string columns) { _select = columns; return this; }

        public Table<T> Order(string column, Ordering ordering)
        {
            _orders.Add(column + (ordering == Ordering.Descending ? ".desc" : ".asc"));
            return this;
        }

        public Table<T> Limit(int limit) { _limit = limit; return this; }

        /// <summary>Rows from..to, both inclusive.</summary>
        public Table<T> Range(int from, int to) { _offset = from; _limit = to - from + 1; return this; }

        public Table<T> Set(Expression<Func<T, object>> column, object? value)
        {
            var body = column.Body is UnaryExpression u ? u.Operand : column.Body;
            if (body is not MemberExpression m) throw new ArgumentException("Set needs a property selector");
            _sets[ModelMap.ColumnOf(typeof(T), m.Member)] = ModelMap.ToNode(value);
            return this;
        }

        private string Query(bool read, params string[] extra)
        {
            var parts = new List<string>();
            if (read) parts.Add("select=" + Uri.EscapeDataString(_select));
            parts.AddRange(_filters);
            if (read && _orders.Count > 0) parts.Add("order=" + string.Join(",", _orders));
            if (read && _limit != null) parts.Add("limit=" + _limit);
            if (read && _offset != null) parts.Add("offset=" + _offset);
            parts.AddRange(extra);
            return "/rest/v1/" + TableName + (parts.Count > 0 ? "?" + string.Join("&", parts) : "");
        }

        private static ModeledResponse<T> Response(string text) => new(ModelMap.ListFrom<T>(text));

        private static string Prefer(QueryOptions? options) =>
            options?.Returning == QueryOptions.ReturnType.Minimal ? "return=minimal" : "return=representation";

        public async Task<ModeledResponse<T>> Get() => Response(await _conn.SendAsync(HttpMethod.Get, Query(true), null, null));

        /// <summary>First matching row, or null when none matches.</summary>
        public async Task<T?> Single()
        {
            _limit = 1;
            return (await Get()).Models.FirstOrDefault();
        }

        public async Task<ModeledResponse<T>> Insert(T model, QueryOptions? options = null) =>
            Response(await _conn.SendAsync(HttpMethod.Post, Query(false), ModelMap.ToJson(model, insert: true, upsert: false), Prefer(options)));

        public async Task<ModeledResponse<T>> Upsert(T model)
        {
            var keys = string.Join(",", ModelMap.Of(typeof(T)).Cols.Where(c => c.IsKey).Select(c => c.Name));
            var text = await _conn.SendAsync(HttpMethod.Post, Query(false, "on_conflict=" + keys),
                ModelMap.ToJson(model, insert: false, upsert: true), "return=representation,resolution=merge-duplicates");
            return Response(text);
        }

        /// <summary>PATCH of the filtered rows with the Set() columns.</summary>
        public async Task<ModeledResponse<T>> Update() =>
            Response(await _conn.SendAsync(HttpMethod.Patch, Query(false), _sets, Prefer(null)));

        /// <summary>PATCH of the row with the model's primary key, sending every column.</summary>
        public async Task<ModeledResponse<T>> Update(T model)
        {
            foreach (var c in ModelMap.Of(typeof(T)).Cols.Where(c => c.IsKey))
                Filter(c.Name, Operator.Equals, c.Prop.GetValue(model) ?? "");
            return Response(await _conn.SendAsync(HttpMethod.Patch, Query(false), ModelMap.ToJson(model, false, false), Prefer(null)));
        }

        public async Task<ModeledResponse<T>> Delete() =>
            Response(await _conn.SendAsync(HttpMethod.Delete, Query(false), null, Prefer(null)));
    }
}
