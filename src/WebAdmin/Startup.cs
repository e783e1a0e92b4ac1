/*
 * Holds two startup pieces of the admin web host: URL rewrite rules that answer older page URLs
 * with a 302 redirect to the /webui/repos pages, and the dependency-injection setup for the admin
 * web UI and the cloud REST API. BuildRewriteOptions bundles both redirect rules. Each rule tests
 * the request path, plus the query string for view changes. On a match it writes the Location
 * header and ends the response, and it leaves other requests untouched. Services.Configure
 * registers each service group according to its flag, and the cloud setup is told whether the
 * admin setup ran so MVC and the shared queries are added once.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Net.Http.Headers;
using Codice.CM.Server;
using Codice.CM.Server.MergeRules;
using Newtonsoft.Json;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using WebAdmin.WebUI.Controllers.ModelBuilder;
using WebAdmin.CloudApi.Controllers;

namespace WebAdmin
{
    internal static class RedirectionBuilder
    {
        internal static RewriteOptions BuildRewriteOptions()
        {
            // Rules are applied in the order they are added.
            return new RewriteOptions()
                .Add(new ViewChangesRedirectRule())
                .Add(new ItemDetailsRedirectRule());
        }
    }

    internal class ViewChangesRedirectRule : IRule
    {
        void IRule.ApplyRule(RewriteContext context)
        {
            HttpRequest request = context.HttpContext.Request;

            if (!IsViewChangesRequest(
                    request,
                    out string repoName,
                    out string changesetNumber))
                return;

            HttpResponse response = context.HttpContext.Response;
            // The redirect keeps the incoming scheme and host, and EndResponse stops later rules
            // and the rest of the pipeline. Example: /projects/ViewChanges?changeset=42 becomes
            // /webui/repos/projects/diff/changeset/42.
            response.StatusCode = StatusCodes.Status302Found;
            context.Result = RuleResult.EndResponse;
            response.Headers[HeaderNames.Location] =
                $"{request.Scheme}://{request.Host}/webui/repos/{repoName}/diff/changeset/{changesetNumber}";
        }

        bool IsViewChangesRequest(
            HttpRequest request,
            out string repoName,
            out string changesetNumber)
        {
            repoName = null;
            changesetNumber = null;

            // Only a query with exactly one key, changeset, qualifies; ?changeset=42&x=1 or an
            // empty query leaves the request alone.
            if (request.Query.Count != 1
                || !request.Query.ContainsKey("changeset"))
                return false;

            // The greedy group keeps everything between the leading slash and /ViewChanges, so the
            // repository name may contain slashes: /a/b/ViewChanges gives a/b.
            var match = mViewChangesRegex.Match(request.Path);

            if (!match.Success)
                return false;

            // Query.Count counts keys, so ?changeset=1&changeset=2 passes the check above, and
            // converting its StringValues to a string joins the values as 1,2.
            changesetNumber = request.Query["changeset"];
            repoName = match.Groups[1].Value;
            return true;
        }

        /// <summary>
        /// Shared by all requests; matching on one Regex instance from several threads at once is
        /// supported.
        /// </summary>
        static Regex mViewChangesRegex = new Regex(@"^/(.+)/ViewChanges$");
    }

    internal class ItemDetailsRedirectRule : IRule
    {
        void IRule.ApplyRule(RewriteContext context)
        {
            HttpRequest request = context.HttpContext.Request;

            if (!IsItemDetailsRequest(
                    request,
                    out string repoName,
                    out string itemPath,
                    out string changesetNumber))
                return;

            HttpResponse response = context.HttpContext.Response;
            // Example: /projects/ItemDetails/src/main.cs&changeset=7 redirects to
            // /webui/repos/projects/changeset/7/content/src/main.cs.
            response.StatusCode = StatusCodes.Status302Found;
            context.Result = RuleResult.EndResponse;
            response.Headers[HeaderNames.Location] =
                $"{request.Scheme}://{request.Host}/webui/repos/{repoName}/changeset/{changesetNumber}/content/{itemPath}";
        }

        bool IsItemDetailsRequest(
            HttpRequest request,
            out string repoName,
            out string itemPath,
            out string changesetNumber)
        {
            repoName = null;
            itemPath = null;
            changesetNumber = null;

            // Only the path is matched, so the changeset must sit in the path after an ampersand;
            // a real query string such as ?changeset=7 is not part of request.Path and gives no
            // match.
            var match = mItemDetailsRegex.Match(request.Path);

            if (!match.Success)
                return false;

            repoName = match.Groups[1].Value;
            itemPath = match.Groups[2].Value;
            changesetNumber = match.Groups[3].Value;
            return true;
        }

        /// <summary>
        /// Group 1 is the repository, group 2 the item path and group 3 the changeset; if the path
        /// holds more than one &amp;changeset=, the greedy item group runs up to the last one.
        /// </summary>
        static Regex mItemDetailsRegex = new Regex(@"^/(.+)/ItemDetails/(.+)&changeset=(.+)$");
    }

    internal static class Services
    {
        internal static void Configure(
            IServiceCollection services,
            bool startWebAdmin,
            bool startCloudRest)
        {
            // Admin services are registered first, and their flag is passed on so the cloud setup
            // skips what they already added; with both flags false nothing is registered.
            if (startWebAdmin)
                ConfigureWebAdminServices(services);

            if (startCloudRest)
                ConfigureCloudRestApiServices(services, startWebAdmin);
        }

        static void ConfigureWebAdminServices(IServiceCollection services)
        {
            // Login and access-denied both send the browser to /account/login; the scheme given to
            // AddAuthentication becomes the default scheme.
            services.AddAuthentication("CodiceCookieAuthenticationScheme").AddCookie("CodiceCookieAuthenticationScheme", opts =>
                {
                    opts.LoginPath = "/account/login";
                    opts.AccessDeniedPath = "/account/login";
                    opts.LogoutPath = "/account/logout";
                });

            services.AddMvc(options =>
                {
                    // Endpoint routing is off so MVC can be set up with IRouteBuilder-based routes
                    // like those the routing classes build.
                    options.EnableEndpointRouting = false;
                })
                .AddRazorRuntimeCompilation()
                .AddNewtonsoftJson(options =>
                {
                    options.SerializerSettings.DateFormatString = DATE_FORMAT;
                    options.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
                });

            // Ephemeral keys live only in memory, so cookies and session data protected before a
            // restart can no longer be read afterwards and users must sign in again.
            services.AddDataProtection().UseEphemeralDataProtectionProvider();
            services.AddSession();
            services.AddRouting();
            // Each query service is scoped: one instance per request.
            services.AddScoped<IRepositoriesQuery, RepositoriesQuery>();
            services.AddScoped<IBranchesQuery, BranchesQuery>();
            services.AddScoped<IChangesetsQuery, ChangesetsQuery>();
            services.AddScoped<ILabelsQuery, LabelsQuery>();
            services.AddScoped<IItemsQuery, ItemsQuery>();
            services.AddScoped<IDiffQuery, DiffQuery>();
            services.AddScoped<IRevisionsQuery, RevisionsQuery>();
            services.AddScoped<ICodeReviewsQuery, CodeReviewsQuery>();
            services.AddScoped<IUsersQuery, UsersQuery>();
            services.AddScoped<IXlinkQuery, XlinkQuery>();
            services.AddScoped<IHistoryQuery, HistoryQuery>();
            services.AddScoped<IAnnotateQuery, AnnotateQuery>();
            services.AddSingleton<IWebUiModelBuilder>(new NetFrameworkWebUiModelBuilder());
            // The factory runs once per scope and returns whatever StoreMergeRulesService.Get
            // yields.
            services.AddScoped<IStoreMergeRules>(s => StoreMergeRulesService.Get());
            services.AddScoped<ISeidNameResolver, SeidNameResolver>();

            // The same ApiKeyStorage object is registered and handed to AuthenticateRequest, so
            // both work on one key store.
            var storeApiKeys = new ApiKeyStorage(ApiKeyStorageDisk.GetDefaultStoragePath());
            services.AddSingleton<ApiKeyStorage>(storeApiKeys);

            IAuthenticatePlasticUser authenticatePlasticUser = new AuthenticatePlasticUser();

            services.AddSingleton<IAuthenticateRequest>(
                new AuthenticateRequest(
                    authenticatePlasticUser,
                    storeApiKeys));

            // The service type is inferred from the variable's declared type,
            // IAuthenticatePlasticUser, and this is the same instance AuthenticateRequest already
            // holds.
            services.AddSingleton(authenticatePlasticUser);
        }

        static void ConfigureCloudRestApiServices(
            IServiceCollection services,
            bool isWebAdminConfigured)
        {
            // Without the admin setup, MVC, routing and the two shared services are added here;
            // the OrganizationUsage factory below resolves IRepositoriesQuery with
            // GetRequiredService, which throws if it is missing.
            if (!isWebAdminConfigured)
            {
                services.AddScoped<IRepositoriesQuery, RepositoriesQuery>();

                services.AddScoped<ISeidNameResolver, SeidNameResolver>();

                services
                    .AddRouting()
                    .AddMvc(options =>
                    {
                        options.EnableEndpointRouting = false;
                    })
                    .AddNewtonsoftJson(options =>
                    {
                        options.SerializerSettings.DateFormatString = DATE_FORMAT;
                        options.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
                    });
            }

            // Fetched once while services are configured and captured by the factories below, so
            // every organization service they build receives this one object in each constructor
            // slot.
            Organizations organizations = Organizations.Get();

            services.AddSingleton<IAuthenticatePlasticCloudRequest>(
                new AuthenticatePlasticCloudRequest());

            services.AddSingleton<ICloudSEIDProviderFactory>(
                new CloudSEIDProviderFactory());

            // Transient: a new instance on every resolution.
            services.AddTransient<INewOrganization, NewOrganization>();
            services.AddTransient<IGetOrganizationInfo, GetOrganization>();

            services.AddTransient<IOrganizationUsage>(serv =>
            {
                return new OrganizationUsage(
                    serv.GetRequiredService<IRepositoriesQuery>(),
                    organizations);
            });

            services.AddTransient<IEditOrganization>(serv =>
            {
                return new EditOrganization(
                    organizations,
                    organizations,
                    organizations);
            });

            services.AddTransient<IEraseOrganization>(serv =>
            {
                return new EraseOrganization(
                    organizations,
                    organizations,
                    organizations,
                    organizations,
                    organizations);
            });
        }

        /// <summary>
        /// Quoted separators are literal, so dates serialize with '-' and ':' whatever the culture;
        /// the format has no fractional seconds and no time zone.
        /// </summary>
        const string DATE_FORMAT = "yyyy'-'MM'-'dd'T'HH':'mm':'ss";
    }
}
