$ErrorActionPreference = 'Stop'
$target = Join-Path ([Environment]::GetFolderPath('LocalApplicationData', 'Create')) 'VALRINIA'
New-Item -ItemType Directory -Force -Path $target | Out-Null
Copy-Item -Path 'readme.txt' -Destination $target
