/*
 * Registers the data services, unit of work, code-first setup for Book, a singleton Mapster mapper
 * and a scoped BookService, then maps controllers and runs the app.
 */
using SyleZo.Core.Data.Example;
using SyleZo.Core.Data.Extensions;
using SyleZo.Core.Data.UnitOfWork;
using SyleZo.Core.Mapping;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSyleZoDatabase();
builder.Services.AddUnitOfWork();
builder.Services.AddSyleZoCodeFirst(typeof(Book));
builder.Services.AddSingleton<IObjectMapper, MapsterObjectMapper>();
builder.Services.AddScoped<BookService>();
builder.Services.AddControllers().UseUnitOfWork();

var app = builder.Build();
app.MapControllers();
app.Run();
