# The app's main window. It lists the tool scripts in the folders under App, one folder a tool,
# and opens the chosen one with Start-Process, which the studio's host runs in-process.
Add-Type -AssemblyName System.Windows.Forms
Add-Type -AssemblyName System.Drawing

$form = New-Object System.Windows.Forms.Form
$form.Text = 'Quick Questions Studio'
$form.StartPosition = 'CenterScreen'
$form.ClientSize = New-Object System.Drawing.Size(480, 360)

$list = New-Object System.Windows.Forms.ListBox
$list.Location = New-Object System.Drawing.Point(12, 12)
$list.Size = New-Object System.Drawing.Size(456, 290)
$list.DisplayMember = 'Name'
foreach ($folder in Get-ChildItem -LiteralPath $PSScriptRoot -Directory) {
    foreach ($tool in Get-ChildItem -LiteralPath $folder.FullName -Filter '*.ps1' -File) {
        [void]$list.Items.Add($tool)
    }
}

$open = New-Object System.Windows.Forms.Button
$open.Text = 'Open'
$open.Location = New-Object System.Drawing.Point(12, 312)
$open.Size = New-Object System.Drawing.Size(100, 36)
$open.Add_Click({
    if ($list.SelectedItem) {
        # Quoted, so a path with spaces reaches the override's -File match whole.
        Start-Process powershell -ArgumentList '-File', ('"' + $list.SelectedItem.FullName + '"')
    }
})

$form.Controls.Add($list)
$form.Controls.Add($open)
[void]$form.ShowDialog()
