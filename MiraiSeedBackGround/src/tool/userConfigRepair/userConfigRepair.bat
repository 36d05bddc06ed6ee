@echo off
rem ユーザー設定(user.config)が壊れているため、そのフォルダを削除し、App.config の初期値から設定をやり直す
for /d %%D in ("%LOCALAPPDATA%\MiraiSeedBackGround*") do rd /s /q "%%D"
exit /b 0
