/*
 * Checks the GarsaRel module as a whole against the FcHost stub, through the one runspace of
 * HostFixture. It compares the names of the exported cmdlets with the list in jobs.tsv. It checks
 * the error a CIM session gives when its host cannot be reached. The theory checks that each
 * cmdlet given two handle pairs, with no session or computer name, returns one object a pair.
 * Every script goes through HostFixture.Run, so it sees $s and $cred and any variable an earlier
 * script set, and any error comes back as a thrown RuntimeException. The theory prefixes each
 * command with $f, two fresh temp file paths, and $w; commands that chain two cmdlets over two
 * pairs expect 4 objects.
 */
using System.Management.Automation;
using Xunit;

namespace GarsaRel.Tests;

/// <summary>
/// Joins the "FcHost" collection, so xUnit passes in the one HostFixture built for it; with
/// parallelization off for the assembly, these tests and those of the other classes run one at a
/// time against the same FcHost process and runspace.
/// </summary>
[Collection("FcHost")]
public sealed class ModuleTests(HostFixture host)
{
    [Fact]
    public void ModuleExposesTheCmdletsOfJobsTsv()
    {
        // Takes the second tab-separated field of every line after the header row of jobs.tsv,
        // which lies in a shared folder next to Root; both lists are sorted, so order does not
        // matter but each name and how often it occurs must match.
        var expected = File.ReadLines(Path.Combine(HostFixture.Root, "../shared/jobs.tsv")).Skip(1).Select(l => l.Split('\t')[1]).Order();
        // ForEach-Object Name turns each command the module exports into its name, and ToString
        // unwraps the PSObject around that string.
        var names = host.Run("Get-Command -Module GarsaRel | ForEach-Object Name").Select(o => o.ToString()).Order();
        // Assert.Equal walks the two sorted sequences element by element, so an extra, missing or
        // misspelled cmdlet fails at the first place they differ.
        Assert.Equal(expected, names);
    }

    [Fact]
    public void ASessionThatCannotConnectGivesACimExceptionErrorRecord()
    {
        // Names under the .invalid top-level domain never resolve, so the session object can be
        // created but no call through it can connect; $unreachable stays set in the shared
        // runspace after this test ends.
        host.Run("$unreachable = ([type]'Microsoft.Management.Infrastructure.CimSession, CimStandIn')::Create('nohost.invalid')");
        // The four commands cover an adapter listing, a port statistics read, a setter and a
        // creating cmdlet, the port ones with positional host handle 1 and port handle 2001, so
        // every kind of cmdlet must report the failure the same way.
        foreach (var command in new[] { "Get-MRVLFCAdapter", "Get-MRVLFCPortDriverStats 1 2001", "Set-MRVLFCFECMode 1 2001 -Mode FEC_ENABLE", "New-MRVLFCVPort 1 2001 -NoOfVPortsToBeCreated 1" })
        {
            // Run sets $ErrorActionPreference to Stop, so the failed call ends the script and
            // surfaces as a RuntimeException or one of its subclasses, which ThrowsAny accepts.
            var e = Assert.ThrowsAny<RuntimeException>(() => host.Run(command + " -CimSession $unreachable"));
            // A FullyQualifiedErrorId has the form "ErrorId,CommandName", so this prefix fixes the
            // error id as CimException whatever the command.
            Assert.StartsWith("CimException,", e.ErrorRecord.FullyQualifiedErrorId);
            // The message must name the host the session was created for, so a user holding
            // several sessions can tell which one failed.
            Assert.Contains("nohost.invalid", e.Message);
        }
    }

    /// <summary>
    /// With neither a session nor a computer name, each handle pair is run on the local machine, one result a pair.
    /// $f names two new files and $w the target of port 2001; a setter writes back the value it read.
    /// </summary>
    [Theory]
    [InlineData("Get-MRVLFCPortSCMStats 1,1 2001,2003")]
    [InlineData("Get-MRVLFCPortSCMCheck 1,1 2001,2002")]
    [InlineData("Get-MRVLFCPortSCMProfile 1,1 2001,2002")]
    [InlineData("Get-MRVLFCFECMode 1,1 2001,2002")]
    [InlineData("Get-MRVLFCFECStats 1,1 2001,2002")]
    [InlineData("Get-MRVLFCPortAlias 1,1 2001,2002")]
    [InlineData("Get-MRVLFCPortBBCRCreditRecoveryStatus 1,1 2001,2003")]
    [InlineData("Get-MRVLFCPortBeaconStatus 1,1 2001,2002")]
    [InlineData("Get-MRVLFCPortDMIData 1,1 2001,2003")]
    [InlineData("Get-MRVLFCPortParameters 1,1 2001,2003")]
    [InlineData("Get-MRVLFCPortVPDData 1,1 2001,2003")]
    [InlineData("Get-MRVLFCBootConfig 1,1 2001,2002")]
    [InlineData("Get-MRVLFCNVMeBootConfig 1,1 2001,2002")]
    [InlineData("Get-MRVLFCUEFIBootConfig 1,1 2001,2002")]
    [InlineData("Get-MRVLFCAdapterAlias 1,1 1001,1002")]
    [InlineData("Get-MRVLFCAdapterFlashInformation 1,1 1001,1002")]
    [InlineData("Get-MRVLFCAdapterPersonalityType 1,1 1001,1002")]
    [InlineData("Get-MRVLFCAdapterNVRAMVarEnableDPortValue 1,1 2001,2002")]
    [InlineData("Get-MRVLFCAvailableVPorts 1,1 2001,2002")]
    [InlineData("Get-MRVLFCTargetLinkSpeed -HostHandle 1,1 -PortHandle 2001,2002 -TargetHandle 4001,4002")]
    [InlineData("Get-MRVLFCTargetSCMCheck -HostHandle 1,1 -PortHandle 2001,2002 -TargetHandle 4001,4002")]
    [InlineData("Get-MRVLFCTargetSCMStats -HostHandle 1,1 -PortHandle 2001,2002 -TargetHandle 4001,4002")]
    [InlineData("Get-MRVLFCVPortAlias -HostHandle 1,1 -PhyPortHandle 2001,2003 -VirtualPortHandle 3001,3002")]
    [InlineData("Sync-MRVLFCHost 1,1")]
    [InlineData("Get-MRVLFCPortFCETrace 1,1 2001,2002 -FilePath $f")]
    [InlineData("Start-MRVLFCPortPingDiagnosticTest 1,1 2001,2001 -TargetWWPN $w,$w -iIteration 2,3 -iStopOnError IGNORE,IGNORE")]
    [InlineData("Start-MRVLFCPortEchoDiagnosticTest 1,1 2001,2001 -TargetWWPN $w,$w -iIteration 2,3 -iStopOnError IGNORE,IGNORE -iAddressType ADDRESSTYPE_PORT,ADDRESSTYPE_PORT")]
    [InlineData("Start-MRVLFCPortCTCommandDiagnosticTest 1,1 2001,2001 -TargetWWPN $w,$w -iIteration 2,3 -iStopOnError STOP,STOP -CTDiagType CT_PING_REQUEST,CT_PING_REQUEST")]
    [InlineData("Start-MRVLFCPortLoopbackDiagnosticTest 1,1 2001,2002 -iNumberOfTest 2,3 -iTestType STOP,STOP -iPatternType USER,USER -iLoopBackType INTERNAL_LOOPBACK,INTERNAL_LOOPBACK -iDataSize DataSize_8,DataSize_8 -acTestPattern A1,B2")]
    [InlineData("Start-MRVLFCPortReadWriteBufferDiagnosticTest 1,1 2001,2002 -iNumberOfTest 1,1 -iTestIncrement 1,1 -iPatternType USER,USER -iDataSize DataSize_8,DataSize_8 -acTestPattern A1,B2")]
    [InlineData("Start-MRVLFCPortLinkStatusDiagnosticTest 1,1 2001,2002")]
    [InlineData("Start-MRVLFCPortRDPDiagnosticTest 1,1 2001,2002")]
    [InlineData("Start-MRVLFCDPortDiagTest 1,1 2001,2002")]
    [InlineData("Reset-MRVLFCPortPingDiagnosticTest 1,1 2001,2002")]
    [InlineData("Reset-MRVLFCPortEchoDiagnosticTest 1,1 2001,2002")]
    [InlineData("Reset-MRVLFCPortCTCommandDiagnosticTest 1,1 2001,2002")]
    [InlineData("Reset-MRVLFCPortLoopbackDiagnosticTest 1,1 2001,2002")]
    [InlineData("Reset-MRVLFCPortReadWriteBufferDiagnosticTest 1,1 2001,2002")]
    [InlineData("Reset-MRVLFCPortLinkStatusDiagnosticTest 1,1 2001,2002")]
    [InlineData("Reset-MRVLFCDefaultNVRAM 1,1 2001,2002")]
    [InlineData("Reset-MRVLFCFECCounters 1,1 2001,2001")]
    [InlineData("Reset-MRVLFCPortFWStats 1,1 2003,2003")]
    [InlineData("Reset-MRVLFCPortSCMStatistics 1,1 2002,2002")]
    [InlineData("Set-MRVLFCPortSCMProfileDriverSettings 1,1 2001,2001")]
    [InlineData("Enable-MRVLFCDPort 1,1 2001,2001")]
    [InlineData("Disable-MRVLFCDPort 1,1 2002,2002")]
    [InlineData("$m = (Get-MRVLFCFECMode 1 2001).Mode -replace 'D$'; Set-MRVLFCFECMode 1,1 2001,2001 -Mode $m,$m")]
    [InlineData("$a = (Get-MRVLFCPortSCMProfile 1 2001).USCMCongestionProfileActivation -replace ' ', '_'; Set-MRVLFCPortSCMActivation 1,1 2001,2001 -CongestionProfileActivation $a,$a")]
    [InlineData("$b = (Get-MRVLFCPortBeaconStatus 1 2001).BeaconStatus; Update-MRVLFCPortBeaconStatus 1,1 2001,2001 -BeaconStatus $b,$b")]
    [InlineData("$a = (Get-MRVLFCPortAlias 1 2001).Alias; Update-MRVLFCPortAlias 1,1 2001,2001 -AliasName $a,$a")]
    [InlineData("$a = (Get-MRVLFCAdapterAlias 1 1002).Alias; Update-MRVLFCAdapterAlias -HostHandle 1,1 -AdapterHandle 1002,1002 -AliasName $a,$a")]
    [InlineData("$p = (Get-MRVLFCAdapterPersonalityType 1 1001).PersonalityType; Update-MRVLFCAdapterPersonalityType -HostHandle 1,1 -AdapterHandle 1001,1001 -PersonalityType $p,$p")]
    [InlineData("$a = (Get-MRVLFCVPortAlias -HostHandle 1 -PhyPortHandle 2001 -VirtualPortHandle 3001).Alias; Update-MRVLFCVPortAlias -HostHandle 1,1 -PhyPortHandle 2001,2001 -VirtualPortHandle 3001,3001 -AliasName $a,$a")]
    [InlineData("$v = (Get-MRVLFCTargetLinkSpeed -HostHandle 1 -PortHandle 2001 -TargetHandle 4001).LinkSpeed; Set-MRVLFCTargetLinkSpeed -HostHandle 1,1 -PortHandle 2001,2001 -TargetHandle 4001,4001 -LinkSpeed $v,$v")]
    [InlineData("Update-MRVLFCFlashFromFile -HostHandle 1,1 -AdapterHandle 1001,1002 -FileName $f")]
    [InlineData("Save-MRVLFCRISCFirmwareDumpToFile -HostHandle 1,1 -AdapterHandle 1001,1002 -FirmwareDumpFile $f")]
    [InlineData("Save-MRVLFCMPIFirmwareDumpToFile -HostHandle 1,1 -AdapterHandle 1001,1002 -FirmwareDumpFile $f")]
    [InlineData("$n = (Get-MRVLFCPortBBCRCreditRecoveryStatus 1 2003).BBCRRecoveryConfigured; Enable-MRVLFCPortBBCRCreditRecovery 1,1 2003,2003 -BBCreditRecoveryCount $n,$n; Disable-MRVLFCPortBBCRCreditRecovery 1,1 2003,2003", 4)]
    [InlineData("Save-MRVLFCBootConfigToXMLFile 1,1 2001,2002 -bootconfigXMLFile $f; Set-MRVLFCBootConfigFromXMLFile 1,1 2001,2002 -bootconfigXMLFile $f", 4)]
    [InlineData("Save-MRVLFCHBAParamsToXMLFile 1,1 2001,2002 -hbaConfigXMLFile $f; Set-MRVLFCHBAParamsFromXMLFile 1,1 2001,2002 -hbaConfigXMLFile $f", 4)]
    [InlineData("Save-MRVLFCPortNVRAMToFile 1,1 2001,2002 -FilePath $f; Set-MRVLFCPortNVRAMFromFile 1,1 2001,2002 -FilePath $f", 4)]
    [InlineData("Save-MRVLFCUEFIBootConfigToXMLFile 1,1 2001,2002 -UEFIConfigXMLFile $f; Set-MRVLFCUEFIBootConfigFromXMLFile 1,1 2001,2002 -UEFIConfigXMLFile $f", 4)]
    [InlineData("Save-MRVLFCNVMeBootConfigToXMLFile 1,1 2001,2002 -NVMeConfigXMLFile $f; Set-MRVLFCNVMeBootConfigFromXMLFile 1,1 2001,2002 -NVMeConfigXMLFile $f", 4)]
    [InlineData("Save-MRVLFCAdapterConfigToFile -HostHandle 1,1 -AdapterHandle 1001,1002 -ConfigFileName $f -ConfigType SERDES_REGION,SERDES_REGION; Set-MRVLFCAdapterConfigFromFile -HostHandle 1,1 -AdapterHandle 1001,1002 -ConfigFileName $f -ConfigType SERDES_REGION,SERDES_REGION", 4)]
    public void TheLocalPathRunsEveryHandlePair(string command, int results = 2)
        => Assert.Equal(results, host.Run("$f = [IO.Path]::GetTempFileName(), [IO.Path]::GetTempFileName(); $w = '50:06:01:68:08:20:1a:01'\n" + command).Count);
}
