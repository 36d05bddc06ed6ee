@echo off
rem BG処理の設定ファイルが読み込めないため、ユーザー設定(user.config)のフォルダを削除し、App.config の初期値から設定をやり直す
for /d %%D in ("%LOCALAPPDATA%\MiraiSeedBackGround*") do rd /s /q "%%D"
exit /b 0
