/*
 * Runs a fixed set of built-in checks and reports them as indented JSON. Each check stores an
 * anonymous object with a boolean passed flag under its own key. AllPassed is true only when every
 * stored flag is true. The checks cover the Cantonese-to-Mandarin converter, the daily usage
 * allowance across midnight, license signature verification, the interface string tables and the
 * model catalog.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Simul.Models;
using Simul.Services;

namespace Simul.Core;
public static class SelfTestRunner
{
    public static bool AllPassed { get; private set; }
    public static string RunJson()
    {
        var result=new Dictionary<string,object>();
        var output=CantoneseToMandarin.Convert("佢哋喺度傾緊呢單合作，唔使擔心");
        result["cantonese_to_mandarin"]=new{passed=output=="他们正在聊这起合作，不用担心",output,rules=CantoneseToMandarin.RuleCounts};
        // The clock starts ten seconds before midnight and is then moved 15 seconds forward. Only
        // the 5 seconds after midnight count toward the new day, so 595 of the 600 free seconds
        // should remain.
        var clock=new DateTimeOffset(2026,12,4,23,59,50,TimeSpan.Zero);
        var meter=new UsageMeter(new MemoryUsageStore(),()=>clock);
        meter.Begin();clock=clock.AddSeconds(15);meter.Checkpoint();
        var used=Math.Round(meter.UsedSeconds,3);meter.End();
        var dailyOk=used==5&&meter.RemainingSeconds==595;
        result["daily_allowance"]=new{passed=dailyOk,usedAcrossMidnight=used,remaining=meter.RemainingSeconds};
        using var rsa=RSA.Create(2048);
        var pem=rsa.ExportSubjectPublicKeyInfoPem();
        var code=LicenseService.CreateForTest(new LicensePayload("simul","SELFTEST-001","2026-12-04T00:00:00Z","lifetime"),rsa);
        var signatureOk=LicenseService.VerifyActivationCode(code,out var payload,pem)&&payload?.LicenseId=="SELFTEST-001"
            &&!LicenseService.VerifyActivationCode(code+"x",out _,pem);
        result["offline_license_signature"]=new{passed=signatureOk};
        var strings=new Strings();
        // The loop leaves strings.Language set to the last enum value. A language passes when its
        // "Start" entry differs from the key, which English is excused from.
        bool translated=Languages.Sources.Count==10&&Languages.Targets.Count==9&&strings.Count>=20
            &&Enum.GetValues<UiLanguage>().All(ui=>{strings.Language=ui;return strings["Start"]!="Start"||ui==UiLanguage.English;});
        result["language_dictionaries"]=new{passed=translated,sourceLanguages=Languages.Sources.Count,targetLanguages=Languages.Targets.Count,completeUi=3,stringKeys=strings.Count};
        string[] bannedNames=["HuggingFace","Whisper","Opus","Marian"];
        bool models=ModelManager.Catalog.Count==8&&ModelManager.Catalog.All(model=>model.Artifacts.Count>0
            &&model.Artifacts.All(file=>file.DownloadUri.Scheme==Uri.UriSchemeHttps&&file.DownloadUri.Host=="huggingface.co")
            &&bannedNames.All(word=>!model.DisplayName.Contains(word,StringComparison.OrdinalIgnoreCase)));
        result["model_catalog"]=new{passed=models,models=ModelManager.Catalog.Count,artifacts=ModelManager.Catalog.Sum(x=>x.Artifacts.Count),productNamesClean=models};
        // Reads each check's passed property by reflection. A check object without that property
        // counts as failed.
        AllPassed=result.Values.All(value=>(bool)(value.GetType().GetProperty("passed")?.GetValue(value)??false));
        return JsonSerializer.Serialize(new{app="Simul",version="1.1.0",passed=AllPassed,checks=result},new JsonSerializerOptions{WriteIndented=true,IncludeFields=true});
    }
}
