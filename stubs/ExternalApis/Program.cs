// Stand-ins for the three outside services the library calls: OpenAI chat completions,
// Crypto.com Exchange market data and Robinhood's crypto trading API, in one program on a
// loopback URL given by --urls. Settings come from the command line or the environment:
//   PriceFile               CSV lines "unix_seconds,price"; candles and the last price come from it
//   Robinhood:ApiKey        the API key expected in x-api-key
//   Robinhood:PublicKeyB64  base64 of the raw 32-byte Ed25519 public key that checks x-signature
//   Robinhood:StartingCash  the account's cash at start (default 10000)
//   OpenAi:ModelsWithoutStructuredOutputs  comma-separated models that get 400 for json_schema
using ExternalApis;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var prices = new PriceFile(app.Configuration["PriceFile"] ?? "prices.csv");

CryptoComStandIn.Map(app, prices);
RobinhoodStandIn.Map(app, prices);
OpenAiStandIn.Map(app);

app.Run();
