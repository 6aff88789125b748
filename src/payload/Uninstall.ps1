# Removes what Setup installed: the Start-menu folder and this app folder. The working folder is
# moved out first, since Windows won't delete a folder that is a process's current directory.
Remove-Item -LiteralPath (Join-Path ([Environment]::GetFolderPath('Programs')) 'Боковая панель задач') -Recurse -Force -ErrorAction SilentlyContinue
Set-Location ([IO.Path]::GetTempPath()); [Environment]::CurrentDirectory = [IO.Path]::GetTempPath()
Remove-Item -LiteralPath $PSScriptRoot -Recurse -Force
