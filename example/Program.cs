/*
 * Starts the example host with the SDK's controller services and maps attribute routes.
 */
using Microsoft.AspNetCore.Builder;
using Peach.Ai.Chat.Sdk;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddPeachAIController();

var app = builder.Build();
app.MapControllers();
app.Run();
