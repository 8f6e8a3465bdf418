// Example: imports an Excel sheet into a local snippet store, signs in to the cloud (registering on
// first use) and syncs the store with the encrypted cloud blob.
// Usage: dotnet run --project examples/SyncExample -- <data-folder> <sheet.xlsx> <email> <password> <sync-password>
// PHRASEPOP_API points at the backend, e.g. the stand-in under stubs/CloudServer.
using PhrasePop.Core;
using PhrasePop.Core.Cloud;

if (args.Length != 5)
{
    Console.Error.WriteLine("Aufruf: SyncExample <Datenordner> <Tabelle.xlsx> <E-Mail> <Passwort> <Sync-Passwort>");
    return 2;
}
var (dataFolder, sheetPath, email, password, syncPassword) = (args[0], args[1], args[2], args[3], args[4]);

// 1. Excel import into the local store.
var core = new PhrasePopCore(dataFolder);
var sheet = ExcelImport.ReadSheet(sheetPath);
var imported = ExcelImport.ImportSnippets(core, sheet, 0, 1, sheet.Columns.Count > 2 ? 2 : null, null);
Console.WriteLine($"Importiert: {imported.Added}, übersprungen: {imported.Skipped}");

// 2. Sign in, registering the account when the sign-in is refused.
var account = new AccountService(dataFolder);
if (!account.IsSignedIn)
{
    try { await account.SignInAsync(email, password); }
    catch (ApiException e) when (e.Error == ApiError.Unauthorized) { await account.RegisterAsync(email, password); }
}
Console.WriteLine($"Angemeldet als {account.Email}");
var userId = account.UserId!.Value;

// 3. Pull the cloud blob and merge it into the local store.
var (_, blob) = await account.WithAccessTokenAsync(token => account.Api.GetSyncBlobAsync(token, null));
var merged = new SyncPayload { Snippets = core.Snippets };
var (kdf, _, generation) = blob?.Data is null ? (SyncKdf.CreateNew(), Guid.Empty, Guid.NewGuid()) : SyncCrypto.ReadHeader(blob.Data);
var key = SyncCrypto.DeriveKey(syncPassword, kdf);
if (blob?.Data is { } data)
{
    SyncPayload remote;
    try { remote = SyncCrypto.Decrypt(data, key, userId); }
    catch (SyncKeyWrongException)
    {
        Console.Error.WriteLine("Das Sync-Passwort ist falsch.");
        return 1;
    }
    merged = SyncMerge.Merge(null, merged, remote);
    core.Snippets.Clear();
    core.Snippets.AddRange(merged.Snippets);
    core.SaveSnippets();
}

// 4. Encrypt the merged state and push it, guarded by the ETag that was read.
var encrypted = SyncCrypto.Encrypt(merged, key, kdf, userId, generation);
var etag = await account.WithAccessTokenAsync(token => account.Api.PutSyncBlobAsync(token, encrypted, blob?.ETag));
Console.WriteLine($"Hochgeladen: {merged.Snippets.Count} Textbausteine, ETag {etag}");
return 0;
