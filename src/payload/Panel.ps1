# The plainest panel that Setup installs: it owns the named mutex that Setup checks for as long as
# it runs and shows an icon in the notification area whose menu closes it.
Add-Type -AssemblyName System.Windows.Forms, System.Drawing
$created = $false
$mutex = New-Object System.Threading.Mutex($true, 'Local\CodexProjectPanelPrototype', [ref]$created)
if (-not $created) { exit }
$icon = New-Object System.Windows.Forms.NotifyIcon
try {
    $icon.Icon = New-Object System.Drawing.Icon (Join-Path $PSScriptRoot 'assets\panel.ico')
    $icon.Text = 'Боковая панель задач'
    $icon.ContextMenuStrip = New-Object System.Windows.Forms.ContextMenuStrip
    $icon.ContextMenuStrip.Items.Add('Закрыть').add_Click({ [System.Windows.Forms.Application]::ExitThread() })
    $icon.Visible = $true
    [System.Windows.Forms.Application]::Run()
} finally { $icon.Dispose(); $mutex.ReleaseMutex() }
