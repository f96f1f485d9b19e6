using Xunit;

namespace OrigoDB.Tests
{
    public class QueryTests
    {
        /// <summary>
        /// Content type passed to Post for API calls; without it Post sends its form-encoded
        /// default.
        /// </summary>
        private const string Json = "application/json";

        [Fact]
        public void Api_runs_query_text_with_arguments_and_reports_compile_errors()
        {
            using (var admin = new Admin())
            {
                admin.RunningDb("todo");
                var api = new Browser(admin.ApiPort);
                api.Post("/api/1/todo/AddItem", "{\"Item\": \"milk\"}", Json);
                // With one item added, the expected 8 traces as 1 + 7 + 1 - 1, so the test expects
                // the "7" in Args to reach the query as a number and "x" as a string of length 1.
                Assert.Equal("{\"ok\":true,\"result\":8,\"state\":\"active\"}",
                    api.Post("/api/1/todo", "{\"Query\": \"model.Items.Count + arg0 + arg1.Length - 1\", \"Args\": [\"7\", \"x\"]}", Json));
                // A compile failure still answers with a body, with ok false and a message naming
                // the unknown member.
                var error = api.Post("/api/1/todo", "{\"Query\": \"model.Nope\"}", Json);
                Assert.StartsWith("{\"ok\":false,\"result\":", error);
                Assert.Contains("Nope", error);
            }
        }

        [Fact]
        public void Api_executes_commands_and_queries_by_type_name()
        {
            using (var admin = new Admin())
            {
                admin.RunningDb("todo");
                var api = new Browser(admin.ApiPort);
                // The lower-case additem is expected to find the AddItem command, so the type name
                // in the path is matched regardless of case.
                Assert.Contains("\"result\":1", api.Post("/api/1/todo/additem", "{\"Item\": \"buy milk\"}", Json));
                Assert.Contains("\"result\":[\"buy milk\"]", api.Post("/api/1/todo/FindItems", "{\"Text\": \"milk\"}", Json));
                Assert.Contains("No such type : Nope", api.Post("/api/1/todo/Nope", "{}", Json));
            }
        }

        [Fact]
        public void Db_data_survives_a_stop_and_start_of_the_db()
        {
            using (var admin = new Admin())
            {
                admin.RunningDb("todo");
                var api = new Browser(admin.ApiPort);
                api.Post("/api/1/todo/AddItem", "{\"Item\": \"milk\"}", Json);
                // Stop and start go through the admin site's GET links, and the start is not
                // awaited there, so the next line polls until the restarted db answers with the
                // item added before the stop.
                admin.Browser.Get("/db/state/todo/stop");
                admin.Browser.Get("/db/state/todo/start");
                Admin.WaitFor(() => api.Post("/api/1/todo", "{\"Query\": \"model.Items.Count\"}", Json).Contains("\"result\":1"));
            }
        }

        [Fact]
        public void Saved_queries_are_kept_listed_newest_first_confirmed_and_deleted()
        {
            using (var admin = new Admin())
            {
                admin.RunningDb("todo");
                var browser = admin.Browser;
                Assert.Contains("Query(m => m.GetType().Name)", browser.Get("/db/query/todo"));
                Assert.Contains("Query saved!", browser.Post("/db/query/todo", "Name=first&Query=one&oldname="));
                browser.Post("/db/query/todo", "Name=second&Query=two&oldname=");
                var list = browser.Get("/db/queries/todo");
                // The list shows newest first, so second, saved later, comes before first.
                Assert.True(list.IndexOf(">second<") < list.IndexOf(">first<"));
                // A new query under a taken name is refused; the next post, with oldname=first,
                // replaces that query instead.
                Assert.Contains("already exist", browser.Post("/db/query/todo", "Name=first&Query=three&oldname="));
                browser.Post("/db/query/todo", "Name=first&Query=three&oldname=first");
                Assert.Contains(">three</textarea>", browser.Get("/db/query/todo/first"));
                browser.Get("/db/query/todo/first?delete");
                Assert.DoesNotContain(">first<", browser.Get("/db/queries/todo"));
            }
        }

        [Fact]
        public void Saved_query_runs_as_a_page_and_as_ajax_and_a_test_reports_errors()
        {
            using (var admin = new Admin())
            {
                admin.RunningDb("todo");
                new Browser(admin.ApiPort).Post("/api/1/todo/AddItem", "{\"Item\": \"milk\"}", Json);
                // A Razor-style template, escaped for the form body, that queries the model twice
                // and renders the items as JSON.
                var template = System.Uri.EscapeDataString("@using ExampleModel\n@{ var items = Query(m => m.Items); }\nCount @Query(m => m.Items.Count) @Json(items)");
                admin.Browser.Post("/db/query/todo", "Name=count&oldname=&Query=" + template);
                Assert.Contains("Count 1 [", admin.Browser.Get("/db/runquery/todo/count"));
                // The X-Requested-With header asks for the AJAX form: JSON whose result holds the
                // rendered text, including the template's leading newline and the indented item
                // list, and whose error is empty.
                var ajax = admin.Browser.Get("/db/runquery/todo/count", true, "X-Requested-With: XMLHttpRequest");
                Assert.Contains("\"result\":\"\\nCount 1 [\\n  \\\"milk\\\"\\n]\",\"error\":\"\"", ajax);
                // The test endpoint takes the template in a query field; a compile failure leaves
                // result empty and names the unknown member.
                var test = admin.Browser.Post("/db/testquery/todo", "query=" + System.Uri.EscapeDataString("@{ var x = Query(m => m.Nope); }"));
                Assert.Contains("\"result\":\"\"", test);
                Assert.Contains("Nope", test);
            }
        }

        [Fact]
        public void Js_query_page_names_the_api_which_answers_with_cors_and_jsonp()
        {
            using (var admin = new Admin())
            {
                admin.RunningDb("todo");
                var page = admin.Browser.Get("/db/jsquery");
                Assert.Contains("http://127.0.0.1:" + admin.ApiPort + "/api/1", page);
                Assert.Contains("<option selected>todo</option>", page);
                var api = new Browser(admin.ApiPort);
                // A form-encoded body with a Query field is accepted as well as JSON.
                Assert.Contains("\"result\":0", api.Post("/api/1/todo", "Query=model.Items.Count"));
                Assert.Equal("*", api.Headers["Access-Control-Allow-Origin"]);
                // A callback parameter wraps the JSON answer in a call to that function.
                Assert.StartsWith("cb({\"ok\":true", api.Post("/api/1/todo?callback=cb", "{\"Query\": \"1\"}", Json));
            }
        }
    }
}
