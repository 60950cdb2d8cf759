/*
 * Registers MVC controllers and views, Swagger documentation, raised form limits, directory
 * browsing and a named HttpClient aimed at this same server on port 5001. Configure then builds
 * the pipeline in order: exception handling, Swagger, HTTPS redirection, a fallback to index.html,
 * default and static files, routing, authorization and controller endpoints. Setting.SetBasePath
 * runs once at the end, while the pipeline is being built.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.IO;
using Microsoft.AspNetCore.Http.Features;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.OpenApi.Models;
using System.Reflection;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using DeviceProvisionToolLibrary;

namespace StaticFilesSample
{
    public class StartupDefault
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllersWithViews();
            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "Utility", Version = "v1" });
                //Set the comments path for the swagger json and ui.
                var xmlFilename = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
                // The XML documentation file is expected beside the binaries and takes its name
                // from the executing assembly.
                string pathToXMLDocument = Path.GetFullPath(Path.Combine(System.AppContext.BaseDirectory, xmlFilename));
                c.IncludeXmlComments(pathToXMLDocument);
            });
            services.Configure<FormOptions>(x =>
            {
                // These int.MaxValue limits apply to every form read unless an action sets its
                // own, as ConfigurationController's Post does with RequestFormLimits.
                x.ValueLengthLimit = int.MaxValue;
                x.MultipartBodyLengthLimit = int.MaxValue; // In case of multipart
                x.MultipartHeadersLengthLimit = int.MaxValue;
            });
            services.AddDirectoryBrowser();
            services.AddHttpClient("AspDotNetWebServer", c =>
            {
                // The named client points back at localhost:5001, the port Program binds.
                c.BaseAddress = new System.Uri("https://localhost:5001/");
            })
            .ConfigurePrimaryHttpMessageHandler(h =>
            {
                return new HttpClientHandler();
            });
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Home/Error");
                app.UseHsts();
            }

            app.UseSwagger();
            app.UseSwaggerUI(c => {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "Utility V1");
            });

            app.UseHttpsRedirection();
            DefaultFilesOptions options = new DefaultFilesOptions();
            // Only index.html is tried as a default document for directory requests.
            options.DefaultFileNames.Clear();
            options.DefaultFileNames.Add("index.html");

            // This fallback runs the rest of the pipeline first. If the result is a 404 for a path
            // with no file extension and outside /api, the request is rerun as /index.html. For
            // example, GET /devices gives a 404, then is served as /index.html with status 200.
            // Paths such as /app.js or /api/x keep their 404.
            app.Use(async (context, next) =>
            {
                await next();

                if (context.Response.StatusCode == 404&&
                    !Path.HasExtension(context.Request.Path.Value)
                    && !context.Request.Path.Value.StartsWith("/api"))
                {
                    context.Request.Path = "/index.html";
                    context.Response.StatusCode = 200;
                    await next();
                }
            });

            // These must come after the fallback, so the second pass through the pipeline can
            // serve index.html from the web root.
            app.UseDefaultFiles(options);
            app.UseStaticFiles();

            app.UseRouting();

            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapDefaultControllerRoute();
            });
            // Called only after the pipeline is fully configured.
            Setting.SetBasePath();
        }
    }
}
