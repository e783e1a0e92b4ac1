/*
 * Sets up the ASP.NET Core app for two parts that are switched on separately by boolean
 * configuration keys: a web admin and a cloud REST API. The constructor layers environment
 * variables over the host configuration. The runtime then calls ConfigureServices, which passes
 * both flags to service registration, and Configure, which builds the pipeline for each enabled
 * part. The web admin part adds error handling, cached static files and URL rewriting ahead of
 * three MapWhen branches, and the cloud part adds one branch of its own.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using WebAdmin;
using WebAdmin.Routing;

using Codice.LogWrapper;

namespace Codice.CM.Server.WebAdmin
{
    public class Startup
    {
        public IConfigurationRoot Configuration { get; private set; }

        public Startup(IHostingEnvironment env, IConfiguration conf)
        {
            mLog.Debug("Startup: On Startup constructor");
            // Environment variables are added after the host configuration, so a variable with the
            // same key, such as StartWebAdmin, overrides the value the host passed in.
            Configuration = new ConfigurationBuilder()
                .AddConfiguration(conf)
                .AddEnvironmentVariables()
                .Build();
        }

        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            // GetValue<bool> parses the "True"/"False" strings set by WebServerStart; a missing
            // key reads as false, so that part is left out of the pipeline.
            if (Configuration.GetValue<bool>(WebServerStart.StartWebAdmin))
                ConfigureWebAdmin(app, env);

            if (Configuration.GetValue<bool>(WebServerStart.StartCloudRest))
                ConfigureCloudRestApi(app);
        }

        static void ConfigureWebAdmin(
            IApplicationBuilder app, IHostingEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/error");
            }

            mLog.Debug("Startup: On Configure");
            // With the one-day CacheDuration the header becomes "public,max-age=86400"; because
            // this runs before the MapWhen branches, a file found under the web root is served
            // without reaching MVC.
            app.UseStaticFiles(new StaticFileOptions
                {
                    OnPrepareResponse = ctx =>
                        {
                            // Cache static files for CacheDuration
                            ctx.Context.Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.CacheControl] =
                            "public,max-age=" + CacheDuration.TotalSeconds;
                        }
                });

            app.UseRewriter(RedirectionBuilder.BuildRewriteOptions());

            // A request leaves the main pipeline at the first MapWhen whose predicate matches, so
            // SPA routes are claimed before the API and admin branches are tested.
            app.MapWhen(context => Router.IsSpaRoute(context),
                builder =>
                {
                    builder.UseMvc(routes => Router.BuildSpaRoutes(routes));
                });

            app.MapWhen(context => Router.IsApiRoute(context),
                config =>
                {
                    config.UseMvc(routes => Router.BuildWebApiRoutes(routes));
                });

            // Create branch for MVC
            app.MapWhen(context => !Router.IsApiRoute(context) &&
                !Router.IsCloudApiRoute(context),
                config =>
                {
                    // The admin branch excludes API and cloud API routes, so when the cloud part
                    // is also enabled those requests fall through to the branch added later by
                    // ConfigureCloudRestApi; session and authentication run only in this branch.
                    config.UseSession();
                    config.UseAuthentication();
                
                    config.UseMvc(routes => Router.BuildAdminRoutes(routes));
                });
        }

        static void ConfigureCloudRestApi(IApplicationBuilder app)
        {
            app.MapWhen(context =>
                Router.IsCloudApiRoute(context),
                config =>
                {
                    config.UseMvc(routes => Router.BuildCloudApiRoutes(routes));
                });
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        // For more information on how to configure your application, visit http://go.microsoft.com/fwlink/?LinkID=398940
        public void ConfigureServices(IServiceCollection services)
        {
            mLog.Debug("Startup: On ConfigureServices");

            // Uses the same two flags as Configure, so the registered services match the branches
            // the pipeline will contain.
            global::WebAdmin.Services.Configure(
                services,
                Configuration.GetValue<bool>(WebServerStart.StartWebAdmin),
                Configuration.GetValue<bool>(WebServerStart.StartCloudRest));
        }

        static readonly ILog mLog = LogManager.GetLogger("WebAdmin");

        static readonly TimeSpan CacheDuration = TimeSpan.FromDays(1);
    }
}
