/*
 * Stores payment gateway settings per organization and store. Gateway origins are checked against
 * a fixed list. API keys are encrypted with a data protector bound to the organization and store,
 * then kept as hex text through the storage interface. Saves, bridge reads and flushes run one at
 * a time under a shared semaphore, and each save is keyed by an operation GUID, so a retried save
 * with the same data is accepted without writing again. After a save, or on each one-minute tick
 * of the background worker on a primary node, a revision not yet logged goes to the setup log and
 * is marked logged only when the log reports success. Validation posts the decrypted private key
 * to the gateway's query endpoint and accepts only a test-mode profile.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class NmiSetup
{
    /// <summary>
    /// Allowed origins, written in lowercase with no trailing slash, because Gateway matches the
    /// canonical authority against them exactly. Entry 0 is the default whenever nothing, or a
    /// blank gateway, is stored.
    /// </summary>
    internal static readonly string[] Gateways=["https://cygnuspay.transactiongateway.com","https://sandbox.nmi.com","https://secure.nmi.com"];
    private INmiSetupStorage setupStorage;
    private INmiSetupLog setupLog;
    private IDataProtectionProvider protectionProvider;
    private HttpClient httpClient;
    private EdgeDatabase edgeDatabase;
    private string gatewayUrl;
    /// <summary>
    /// A single permit, so saves, bridge reads and flushes for every store handled by this instance
    /// run one after another. The read, compare and write steps in SaveAsync rely on this.
    /// </summary>
    private readonly SemaphoreSlim gate=new(1);
    public NmiSetup(INmiSetupStorage storage,INmiSetupLog sync,IDataProtectionProvider protection,HttpClient http,EdgeDatabase database,IOptions<EdgeOptions> options){setupStorage=storage;setupLog=sync;protectionProvider=protection;httpClient=http;edgeDatabase=database;gatewayUrl=options.Value.NmiGatewayUrl;}
    /// <summary>
    /// Reduces input to scheme plus host in lowercase. Only https on port 443 with an empty or root
    /// path, and no user info, query or fragment, passes. For example, a listed origin typed in
    /// uppercase with spaces and a trailing slash maps to that entry, while the same host with
    /// another port or an extra path throws. Null input fails TryCreate and throws.
    /// </summary>
    internal static string Gateway(string? value)
    {
        if(!Uri.TryCreate(value?.Trim(),UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||uri.Port!=443||uri.UserInfo.Length!=0||uri.Query.Length!=0||uri.Fragment.Length!=0||uri.AbsolutePath!="/")throw new InvalidOperationException("Select an approved HTTPS NMI gateway.");
        var canonical=uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
        if(Array.IndexOf(Gateways,canonical)<0)throw new InvalidOperationException("Select an approved HTTPS NMI gateway.");
        return canonical;
    }
    /// <summary>
    /// The purpose chain includes org and store, so a cipher made for one store does not unprotect
    /// under another. A cipher made on a server with a different key ring fails with
    /// CryptographicException.
    /// </summary>
    private IDataProtector Protector(string org,string store)=>protectionProvider.CreateProtector("OblaRo.NMI.Setup.v1",org,store);
    /// <summary>
    /// Accepts 8 to 512 printable ASCII characters after trimming, so inner spaces are rejected
    /// because space sorts below '!'. The protected string is UTF-8 encoded and then hex-encoded,
    /// and Unprotect undoes these steps in reverse order.
    /// </summary>
    internal string Protect(string org,string store,string key)
    {
        key=key.Trim();
        if(key.Length<8||key.Length>512||key.Any(c=>c<'!'||c>'~'))throw new InvalidOperationException("Enter an NMI key with 8–512 printable characters.");
        return Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(Protector(org,store).Protect(key)));
    }
    internal string Unprotect(string org,string store,string cipher)=>Protector(org,store).Unprotect(System.Text.Encoding.UTF8.GetString(Convert.FromHexString(cipher)));
    /// <summary>
    /// Proves each stored cipher still decrypts on this server and discards the plaintext. Both
    /// present and decryptable gives configured, and one empty cipher gives missing. Bad hex or an
    /// unknown key gives the restore-or-reenter state instead of an exception.
    /// </summary>
    private string CredentialState(string org,string store,NmiStored value)
    {
        try
        {
            if(value.PublicCipher.Length>0)Unprotect(org,store,value.PublicCipher);
            if(value.PrivateCipher.Length>0)Unprotect(org,store,value.PrivateCipher);
            return value.PublicCipher.Length>0&&value.PrivateCipher.Length>0?"configured":"missing";
        }
        catch(Exception ex) when(ex is CryptographicException or FormatException){return "restore_originating_server_keys_or_reenter_credentials";}
    }
    /// <summary>
    /// With no stored row, returns a sandbox placeholder on the first gateway with nothing
    /// configured. Otherwise the flag after the revision is true when a revision exists that the
    /// log has not yet confirmed, meaning a flush is pending.
    /// </summary>
    private NmiSetupView View(string org,string store,NmiStored? value)=>value is null?new(false,"SANDBOX",Gateways[0],false,false,"missing","",false,false):new(
        true,value.Environment,
        string.IsNullOrWhiteSpace(value.Gateway)?Gateways[0]:value.Gateway.ToLowerInvariant(),
        value.PublicCipher.Length>0,value.PrivateCipher.Length>0,CredentialState(org,store,value),value.Revision,
        value.Revision.Length>0&&!value.Revision.Equals(value.LoggedRevision,StringComparison.OrdinalIgnoreCase),false);
    public async Task<NmiSetupView> ReadAsync(string org,string store,CancellationToken ct)=>View(org,store,await setupStorage.ReadAsync(org,store,ct));
    /// <summary>
    /// Requires a positive Id, a non-empty GUID revision and exactly SANDBOX, then re-checks the
    /// stored gateway, which throws if it is blank or not listed. The revision comes back
    /// lowercase, while SaveAsync stores it uppercase, so later comparisons ignore case.
    /// </summary>
    internal async Task<NmiBridgeSource> ReadBridgeSourceAsync(string org,string store,CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var value=await setupStorage.ReadAsync(org,store,ct)??throw new InvalidOperationException("Prepare and save NMI configuration before association.");
            if(value.Id<=0||!Guid.TryParseExact(value.Revision,"D",out var revision)||revision==Guid.Empty||value.Environment!="SANDBOX")
                throw new InvalidOperationException("A saved SANDBOX NMI revision is required for association.");
            return new(value.Id,revision.ToString("D"),"SANDBOX",Gateway(value.Gateway),CredentialState(org,store,value));
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Decrypts only if the stored revision still equals the one the caller reviewed and both
    /// ciphers decrypt. A save made between the two bridge reads therefore makes this throw.
    /// </summary>
    internal async Task<NmiBridgeCredentials> ReadBridgeCredentialsAsync(string org,string store,string revision,CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var value=await setupStorage.ReadAsync(org,store,ct)??throw new InvalidOperationException("NMI setup is unavailable.");
            if(!value.Revision.Equals(revision,StringComparison.OrdinalIgnoreCase)||value.Environment!="SANDBOX"||CredentialState(org,store,value)!="configured")
                throw new InvalidOperationException("The reviewed NMI test credentials are unavailable or changed.");
            return new(Unprotect(org,store,value.PublicCipher),Unprotect(org,store,value.PrivateCipher));
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// The operation GUID becomes the new revision in uppercase. If the stored revision already
    /// equals it, the call is a retry: the gateway and each non-blank key must match what is
    /// stored, and nothing is written. Otherwise ExpectedRevision must equal the stored revision,
    /// blank keys keep their existing ciphers, and storage receives ExpectedRevision as well.
    /// </summary>
    public async Task<NmiSetupView> SaveAsync(string org,string store,NmiSetupWrite input,CancellationToken ct)
    {
        var origin=Gateway(input.Gateway);
        if(!Guid.TryParseExact(input.OperationId,"D",out var operation)||operation==Guid.Empty)throw new InvalidOperationException("A valid original NMI setup operation identity is required.");
        var revision=operation.ToString("D").ToUpperInvariant();
        await gate.WaitAsync(ct);
        try
        {
            // A row must already exist, since this method only updates one, and a row whose
            // environment is not SANDBOX is refused.
            var current=await setupStorage.ReadAsync(org,store,ct)??throw new InvalidOperationException("Prepare the NMI Firebird fields first.");
            if(!current.Environment.Equals("SANDBOX",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("This test setup cannot modify a production NMI configuration. Keep the production account separate.");
            if(current.Revision.Equals(revision,StringComparison.OrdinalIgnoreCase))
            {
                if(!current.Gateway.Equals(origin,StringComparison.OrdinalIgnoreCase)||!Same(org,store,input.TokenizationKey,current.PublicCipher)||!Same(org,store,input.PrivateApiKey,current.PrivateCipher))
                    throw new InvalidOperationException("This setup operation already belongs to a different change. Reload NMI setup.");
            }
            else
            {
                if(!current.Revision.Equals(input.ExpectedRevision,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("NMI setup changed. Reload it before saving.");
                var publicCipher=string.IsNullOrWhiteSpace(input.TokenizationKey)?current.PublicCipher:Protect(org,store,input.TokenizationKey);
                var privateCipher=string.IsNullOrWhiteSpace(input.PrivateApiKey)?current.PrivateCipher:Protect(org,store,input.PrivateApiKey);
                current=await setupStorage.SaveAsync(org,store,current with{Environment="SANDBOX",Gateway=origin,PublicCipher=publicCipher,PrivateCipher=privateCipher,Revision=revision},input.ExpectedRevision,ct);
                await edgeDatabase.WriteLogAsync("Information","NmiSetup","NMI configuration saved in Firebird. Protected credentials retained; real payments remain disabled.",revision);
            }
            // Runs on the retry path too, so a revision whose earlier log record failed gets
            // another attempt.
            await FlushCoreAsync(org,store,current,ct);
            return await ReadAsync(org,store,ct);
        }
        finally{gate.Release();}
    }
    public async Task FlushAsync(string org,string store,CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try{if(await setupStorage.ReadAsync(org,store,ct) is{} value)await FlushCoreAsync(org,store,value,ct);}
        finally{gate.Release();}
    }
    /// <summary>
    /// Skips when there is no revision or it is already logged. MarkLoggedAsync runs only when the
    /// log returns true, and false leaves the revision pending for the worker's next tick.
    /// </summary>
    private async Task FlushCoreAsync(string org,string store,NmiStored value,CancellationToken ct)
    {
        if(value.Revision.Length==0||value.Revision.Equals(value.LoggedRevision,StringComparison.OrdinalIgnoreCase))return;
        var recorded=await setupLog.RecordAsync(org,store,value);
        if(recorded)await setupStorage.MarkLoggedAsync(org,store,value.Revision,ct);
    }
    /// <summary>
    /// Takes no gate and never throws for an absent row, undecryptable keys or a non-sandbox
    /// environment; each of these returns a not-verified result instead.
    /// </summary>
    public async Task<NmiSetupValidation> ValidateAsync(string org,string store,CancellationToken ct)
    {
        if(await setupStorage.ReadAsync(org,store,ct) is not{} value||CredentialState(org,store,value)!="configured")return new(false,"credentials_required_on_this_server",false,false);
        if(!value.Environment.Equals("SANDBOX",StringComparison.OrdinalIgnoreCase))return new(false,"sandbox_required",false,false);
        return await VerifyBridgeAccountAsync(value.Gateway,Unprotect(org,store,value.PrivateCipher),ct);
    }
    /// <summary>
    /// The origin is validated first, so a bad gateway throws before any request. A non-empty
    /// configured gatewayUrl then replaces it as the request base. The linked source adds a
    /// 15-second limit on top of the caller's token.
    /// </summary>
    internal async Task<NmiSetupValidation> VerifyBridgeAccountAsync(string gateway,string privateKey,CancellationToken ct)
    {
        var origin=Gateway(gateway);
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            using var request=new HttpRequestMessage(HttpMethod.Post,(gatewayUrl.Length>0?gatewayUrl.TrimEnd('/'):origin)+"/api/query.php")
            {
                Content=new FormUrlEncodedContent(new Dictionary<string,string>{["security_key"]=privateKey,["report_type"]="profile",["processor_details"]="true"})
            };
            using var response=await httpClient.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
            if(!response.IsSuccessStatusCode)return new(false,"gateway_request_not_verified",false,false);
            await using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);
            using var bytes=new MemoryStream();var buffer=new byte[4096];int count;
            while((count=await stream.ReadAsync(buffer,timeout.Token))>0)
            {
                // Checked before each write, so exactly 131072 bytes pass and one more byte is
                // rejected.
                if(bytes.Length+count>128*1024)return new(false,"gateway_response_invalid",false,false);
                await bytes.WriteAsync(buffer.AsMemory(0,count),timeout.Token);
            }
            return VerifyProfile(bytes.ToArray());
        }
        catch(Exception ex) when(ex is HttpRequestException or System.Xml.XmlException||ex is OperationCanceledException&&!ct.IsCancellationRequested)
        {
            return new(false,"gateway_connection_not_verified",false,false);
        }
    }
    /// <summary>
    /// Parses with DTDs prohibited and no resolver. Success needs an nm_response root whose
    /// account_details has account_status exactly test and test_mode_enabled exactly true. Any
    /// missing element or other value is not verified, and malformed XML throws XmlException.
    /// </summary>
    internal static NmiSetupValidation VerifyProfile(byte[] bytes)
    {
        using var stream=new MemoryStream(bytes);
        var settings=new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=128*1024};
        using var reader=System.Xml.XmlReader.Create(stream,settings);
        var root=XDocument.Load(reader).Root;
        var account=root?.Name=="nm_response"?root.Element("account_details"):null;
        return account?.Element("account_status")?.Value=="test"&&account.Element("test_mode_enabled")?.Value=="true"
            ?new(true,"dedicated_test_account_verified_no_payment_created",false,false)
            :new(false,"dedicated_test_account_not_verified",false,false);
    }
    /// <summary>
    /// A blank supplied key counts as matching, meaning keep the current key. Otherwise the stored
    /// cipher must exist and decrypt to the trimmed input, and a decrypt failure throws.
    /// </summary>
    private bool Same(string org,string store,string supplied,string cipher)=>string.IsNullOrWhiteSpace(supplied)||cipher.Length>0&&Unprotect(org,store,cipher)==supplied.Trim();
}

/// <summary>
/// Each minute, reads the node configuration and flushes only on a primary node with non-empty
/// organization and store ids. Failures other than shutdown are logged by exception type name and
/// the loop continues, so pending log records keep being retried.
/// </summary>
public sealed class NmiSetupSyncWorker: BackgroundService
{
    private NmiSetup nmiSetup;
    private EdgeDatabase edgeDatabase;
    public NmiSetupSyncWorker(NmiSetup setup,EdgeDatabase database){nmiSetup=setup;edgeDatabase=database;}
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer=new PeriodicTimer(TimeSpan.FromMinutes(1));
        while(await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                var config=await edgeDatabase.GetSystemNodeConfigurationAsync();
                if(config.Role=="primary"&&config.OrganizationId is{Length:>0}org&&config.StoreId is{Length:>0}store)
                    await nmiSetup.FlushAsync(org,store,stoppingToken);
            }
            catch(OperationCanceledException)when(stoppingToken.IsCancellationRequested){return;}
            catch(Exception ex){await edgeDatabase.WriteLogAsync("Error","NmiSetupSync","NMI LOGSERVER retry remains pending: "+ex.GetType().Name,null);}
        }
    }
}
