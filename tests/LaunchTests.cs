/*
 * Drives OxygenOpen end to end through Opener. Each test gets a fresh folder, installs client
 * scripts under registry keys, writes .welderix files that give a folder's app id, and then opens
 * a file or link. A client counts as started when its script's .ran mark exists, and the sent
 * messages come back from Opener's listener. Steps within a test depend on their order, since a
 * mark stays until it is deleted.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

// One class, so that its tests run one after another: a fake oxygenapp must not overlap another start.
public class LaunchTests
{
    [Fact]
    public void WelderixIsStartedBeforeThePlaceholderIsSent()
    {
        using var opener = new Opener();
        string started = opener.Install(@"SOFTWARE\welderix", "welderix.exe");
        // Publishing welderix-1 in .oreg gives the program a listener to send to, and
        // Assert.Single then counts what that listener got.
        opener.Register("welderix-1");
        opener.Write("space/.welderix", "{\"appId\":\"welderix-1\",\"idPath\":\"id\"}");
        string[] sent = opener.Open(opener.Write("space/a.cloudx"));
        Assert.True(File.Exists(started), "welderix.exe was not run");
        Assert.Single(sent);
    }

    [Fact]
    public void OxygenEnterpriseOfTheLabelIsStartedUnlessItsOxygenappRuns()
    {
        using var opener = new Opener();
        string qaStarted = opener.Install(@"SOFTWARE\Oxygen Enterprise qa", "Oxygen Enterprise.exe");
        string prodStarted = opener.Install(@"SOFTWARE\Oxygen Enterprise", "Oxygen Enterprise.exe");
        opener.Write("qa/.welderix", "{\"appId\":\"Oxygen-QA-1\",\"idPath\":\"id\"}");
        opener.Write("prod/.welderix", "{\"appId\":\"Oxygen-Prod-1\",\"idPath\":\"id\"}");
        string qa = opener.Write("qa/a.cloudx"), prod = opener.Write("prod/a.cloudx");

        opener.Open(qa);
        Assert.True(File.Exists(qaStarted) && !File.Exists(prodStarted), "qa did not run only its own file");
        // Deleting the mark lets the next Open's check see only its own run.
        File.Delete(qaStarted);
        opener.Open(prod);
        Assert.True(File.Exists(prodStarted), "prod did not run its file");
        File.Delete(prodStarted);

        // A product.conf reading qa beside a bin/oxygenapp that is a copy of sleep keeps a qa
        // oxygenapp process running for 60 seconds.
        opener.Write(".oxygen-ent-qa/product.conf", "qa\n");
        string oxygenapp = opener.Write(".oxygen-ent-qa/bin/oxygenapp");
        File.Copy("/bin/sleep", oxygenapp, true);
        using Process running = Process.Start(oxygenapp, "60");
        try {
            opener.Open(qa);
            Assert.False(File.Exists(qaStarted), "qa ran its file while its oxygenapp runs");
            opener.Open(prod);
            // The hint in the message names the library that Opener preloads through LD_PRELOAD.
            Assert.True(File.Exists(prodStarted), "prod did not run its file while a qa oxygenapp runs (is stubs/libkernel32.so built?)");
        } finally {
            // Killed in finally, so the sleep never outlives a failed assertion.
            running.Kill();
        }
    }

    [Fact]
    public void TestmuleIsStartedSourceNeverAndWelderixForALink()
    {
        using var opener = new Opener();
        string testmuleStarted = opener.Install(@"SOFTWARE\testmule", "testmule.exe");
        string welderixStarted = opener.Install(@"SOFTWARE\welderix", "welderix.exe");
        // Only "current" is registered, so the testmule and source app ids have no entry of their
        // own in .oreg.
        opener.Register("current");
        opener.Write("testmule/.welderix", "{\"appId\":\"testmule-1\",\"idPath\":\"id\"}");
        opener.Write("source/.welderix", "{\"appId\":\"welderix-source-1\",\"idPath\":\"id\"}");

        opener.Open(opener.Write("testmule/a.cloudx"));
        Assert.True(File.Exists(testmuleStarted), "testmule.exe was not run");
        opener.Open(opener.Write("source/a.cloudx"));
        Assert.False(File.Exists(welderixStarted), "a source app id ran welderix.exe");
        // A link argument yields exactly this one message.
        Assert.Equal(new[] { "12:::welderix://a\n" }, opener.Open("welderix://a"));
        Assert.True(File.Exists(welderixStarted), "welderix.exe was not run for a link");
    }
}
