<#
    Speaks one block of text with a Windows voice for WindowsTtsReader (GenerateWindowsSpeech). It writes the WAV,
    then the viseme file that LoadVisemes reads: a VOICE<TAB>name line, WORD<TAB>seconds<TAB>text lines and
    seconds<TAB>viseme id<TAB>duration seconds lines, numbers in the invariant culture. Any failure writes its message
    to ErrorPath and exits 1.
#>
param(
    [string]$TextPath,
    [string]$WavePath,
    [string]$VisemePath,
    [string]$ErrorPath,
    [string]$VoiceName,
    [int]$Volume = 100,
    [double]$Speed = 1.0,
    [double]$Pitch = 1.0,
    [double]$PitchRange = 1.0
)

$ErrorActionPreference = 'Stop'
$culture = [System.Globalization.CultureInfo]::InvariantCulture
$synthesizer = $null
try {
    Add-Type -AssemblyName System.Speech
    $synthesizer = New-Object System.Speech.Synthesis.SpeechSynthesizer
    if ($VoiceName) { $synthesizer.SelectVoice($VoiceName) }
    $synthesizer.Volume = $Volume
    # Rate runs from -10 to 10, and 10 steps speak three times faster: speed 2 gives 6, speed 0.5 gives -6.
    $synthesizer.Rate = [int][Math]::Round(10 * [Math]::Log($Speed, 3))

    # Pitch and PitchRange are relative to the voice's own: 1.2 raises it by 20 percent.
    $text = [System.Security.SecurityElement]::Escape([System.IO.File]::ReadAllText($TextPath))
    $pitchChange = (($Pitch - 1) * 100).ToString('+0;-0;+0', $culture)
    $rangeChange = (($PitchRange - 1) * 100).ToString('+0;-0;+0', $culture)
    $ssml = '<speak version="1.0" xmlns="http://www.w3.org/2001/10/synthesis" xml:lang="en-US">' +
        '<prosody pitch="' + $pitchChange + '%" range="' + $rangeChange + '%">' + $text + '</prosody></speak>'

    # The events queue up while the voice speaks, on whatever thread raises them, and are read once it is done.
    Register-ObjectEvent -InputObject $synthesizer -EventName SpeakProgress -SourceIdentifier TtsWord | Out-Null
    Register-ObjectEvent -InputObject $synthesizer -EventName VisemeReached -SourceIdentifier TtsViseme | Out-Null
    $synthesizer.SetOutputToWaveFile($WavePath)
    $synthesizer.SpeakSsml($ssml)
    $synthesizer.SetOutputToNull()

    $lines = New-Object System.Collections.Generic.List[string]
    $lines.Add("VOICE`t" + $synthesizer.Voice.Name)
    foreach ($word in Get-Event -SourceIdentifier TtsWord -ErrorAction SilentlyContinue) {
        $lines.Add("WORD`t" + $word.SourceEventArgs.AudioPosition.TotalSeconds.ToString('R', $culture) + "`t" + $word.SourceEventArgs.Text)
    }
    foreach ($viseme in Get-Event -SourceIdentifier TtsViseme -ErrorAction SilentlyContinue) {
        $reached = $viseme.SourceEventArgs
        $lines.Add($reached.AudioPosition.TotalSeconds.ToString('R', $culture) + "`t" + $reached.Viseme.ToString($culture) + "`t" +
            $reached.Duration.TotalSeconds.ToString('R', $culture))
    }
    [System.IO.File]::WriteAllLines($VisemePath, $lines)
}
catch {
    [System.IO.File]::WriteAllText($ErrorPath, $_.Exception.Message)
    exit 1
}
finally {
    Unregister-Event -SourceIdentifier TtsWord -ErrorAction SilentlyContinue
    Unregister-Event -SourceIdentifier TtsViseme -ErrorAction SilentlyContinue
    if ($synthesizer) { $synthesizer.Dispose() }
}
exit 0
