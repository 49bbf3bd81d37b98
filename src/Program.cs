/*
 * Starts the rating web service. It binds RatingDbContext to SQLite through the "Rating"
 * connection string and registers the rating services and the request helper. It then creates the
 * database schema once before serving controllers on the default conventional route.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Communication.Business;
using GALREVAN.Communication.Entities;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.RatingService.Business;

namespace GALREVAN.RatingService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddDbContext<RatingDbContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("Rating")));
            // These services are scoped like the context, so RatingService and the two stores it
            // wraps share one RatingDbContext per request.
            builder.Services.AddScoped<IRateDetailsService, RateDetailsService>();
            builder.Services.AddScoped<IRateSummaryService, RateSummaryService>();
            builder.Services.AddScoped<IRatingService, Business.RatingService>();
            builder.Services.AddSingleton<IHttpRequestHelper, HttpRequestHelper>();
            builder.Services.AddControllers();
            builder.Services.AddApiVersioning(options => options.AssumeDefaultVersionWhenUnspecified = true);

            var app = builder.Build();
            // The context is scoped, so it is taken from a created scope. EnsureCreated builds the
            // schema only when the database does not exist yet and leaves an existing one
            // unchanged.
            using (var scope = app.Services.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<RatingDbContext>().Database.EnsureCreated();
            }

            app.MapDefaultControllerRoute();
            app.Run();
        }
    }
}
