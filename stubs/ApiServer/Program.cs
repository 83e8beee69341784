// Stand-in for the loader's API server, which is not part of this repository. It answers only the
// calls the loader makes: password recovery (the Telegram code is written to this console instead
// of being sent) and the "arc" geometry manifest and downloads, served from the --Assets folder.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ObroTia.Contracts;

const string DownloadPrefix = "/api/launch/assets/download/";

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
WebApplication app = builder.Build();

List<Account> accounts = app.Configuration.GetSection("Accounts").Get<List<Account>>() ?? [];
string geometryRoot = Path.Combine(Path.GetFullPath(app.Configuration["Assets"] ?? "."), "Geometry");
var recoveries = new ConcurrentDictionary<string, (Account Account, string Code)>();

app.MapPost("/api/auth/password/recovery/start", (PasswordRecoveryStartRequest request) =>
{
    string requestId = Guid.NewGuid().ToString("N");
    Account? account = accounts.FirstOrDefault(item =>
        item.Login.Equals(request.Login, StringComparison.OrdinalIgnoreCase) &&
        item.Telegram.Equals(request.Telegram, StringComparison.OrdinalIgnoreCase));
    // An unknown pair gets the same answer, so the caller cannot tell which accounts exist.
    if (account is not null)
    {
        string code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        recoveries[requestId] = (account, code);
        Console.WriteLine($"Telegram {account.Telegram}: код восстановления {code}");
    }

    return Results.Ok(new TelegramStartResponse(requestId, "Если данные совпали, код отправлен в Telegram."));
});

app.MapPost("/api/auth/password/recovery/complete", (PasswordRecoveryCompleteRequest request) =>
{
    if (!recoveries.TryGetValue(request.RequestId, out var recovery) || recovery.Code != request.Code)
    {
        return Results.BadRequest(new ApiError("Неверный или устаревший код."));
    }

    recoveries.TryRemove(request.RequestId, out _);
    recovery.Account.Password = request.NewPassword;
    Console.WriteLine($"Пароль учётной записи {recovery.Account.Login} изменён.");
    return Results.Ok();
});

app.MapGet("/api/launch/assets/{productId}", (string productId) =>
{
    if (productId != "arc")
    {
        return Results.NotFound(new ApiError("Для продукта нет дополнительных файлов."));
    }

    List<LaunchAssetDto> assets = [];
    if (Directory.Exists(geometryRoot))
    {
        foreach (string path in Directory.EnumerateFiles(geometryRoot).Where(IsAssetName).Order(StringComparer.Ordinal))
        {
            using FileStream input = File.OpenRead(path);
            string sha256 = Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
            string name = Path.GetFileName(path);
            assets.Add(new LaunchAssetDto("Geometry/" + name, input.Length, sha256, DownloadPrefix + name));
        }
    }

    return Results.Ok(new LaunchAssetsResponse(productId, assets));
});

app.MapGet(DownloadPrefix + "{fileName}", (string fileName) =>
{
    string path = Path.Combine(geometryRoot, fileName);
    // Only a plain name of a listed file is served, never a path that leaves the folder.
    if (fileName != Path.GetFileName(fileName) || !IsAssetName(fileName) || !File.Exists(path))
    {
        return Results.NotFound(new ApiError("Файл не найден."));
    }

    return Results.File(path, "application/octet-stream", enableRangeProcessing: true);
});

app.Run();

static bool IsAssetName(string path)
{
    return path.EndsWith(".dvgeom", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".dvdyn", StringComparison.OrdinalIgnoreCase);
}

internal sealed class Account
{
    public string Login { get; set; } = "";
    public string Telegram { get; set; } = "";
    public string Password { get; set; } = "";
}
