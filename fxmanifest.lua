fx_version 'cerulean'
game 'gta5'

name 'TelleRen-LEO'
description 'Police interactions and a radial menu'

client_script 'bin/Release/net452/TelleRen-LEO.Client.net.dll'

ui_page 'html/index.html'

files {
    'bin/Release/net452/Newtonsoft.Json.dll',
    'CopAnims.json',
    'menu.json',
    'html/index.html',
    'html/sounds/*.wav'
}
