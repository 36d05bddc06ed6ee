#!/usr/bin/env bash
# MiraiSeedBackGround をこのマシンで起動する。タブレットで学習アプリが起動するのと同じく要求種別(0|1|2)を渡す。
# 作業フォルダに起動ファイル・設定・オンライン認証済みの端末情報を用意し、Web API サーバの置き換え
# (stubs/WebApiServer)と、画面がなければ Xvfb を起動して mono で実行する。終了時に起動したものを止める。
#
# 使い方: MiraiSeedBackGround/start.sh [0|1|2]
#   MIRAISEED_WORK            作業フォルダ(既定: リポジトリの run/)
#   MIRAISEED_PORT            サーバのポート(既定: 18080)
#   MIRAISEED_SCHOOL_CODE, MIRAISEED_RANDOM_STRING, MIRAISEED_HASH
#                             端末の学校コード・ログインURLランダム文字列・ハッシュ値(既定: S0001, R0001, H0001)
set -euo pipefail

top=$(cd "$(dirname "$0")/.." && pwd)
work=${MIRAISEED_WORK:-$top/run}
mkdir -p "$work"
work=$(cd "$work" && pwd)
port=${MIRAISEED_PORT:-18080}
school=${MIRAISEED_SCHOOL_CODE:-S0001}
random=${MIRAISEED_RANDOM_STRING:-R0001}
hash=${MIRAISEED_HASH:-H0001}

bin="$top/MiraiSeedBackGround/bin/Debug/net48"
server="$top/stubs/WebApiServer/bin/Debug/net48/WebApiServer.exe"
if [ ! -f "$bin/MiraiSeedBackGround.exe" ] || [ ! -f "$server" ]; then
  dotnet build "$top/MiraiSeed.sln" -v q
fi

# インストールフォルダ(exe は <インストールフォルダ>/background/ に置く)
install="$work/install"
mkdir -p "$install/background" "$work/server"
cp -r "$bin/." "$install/background/"

# 起動ファイル: Program.Main が読む Windows のパスは、Mono では作業フォルダにあるその名前のファイルになる
printf '%s\n' "$install/" > "$work/C:\\ProgramData\\DrillPark\\drillpark.config"

# 設定: フォルダは作業フォルダの中、サーバは 127.0.0.1、端末情報はオンライン認証が保存した値
cfg="$install/background/MiraiSeedBackGround.exe.config"
set_value() { sed -i "/<setting name=\"$1\"/{n;s#<value>.*</value>#<value>$2</value>#}" "$cfg"; }
set_value DocDirPath "$work/doc/"
set_value InstallDirPath "$install/background/"
set_value LogFilePath "$work/log/"
set_value ULDirPath "$work/ul/"
set_value ULTempDirPath "$work/ultemp/"
set_value DLDirPath "$work/dl/"
set_value DLTempDirPath "$work/dltemp/"
set_value ServerURL "http://127.0.0.1:$port/"
set_value SchoolCode "$school"
set_value LoginURLRandomString "$random"
set_value HashString "$hash"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

mono "$server" --port "$port" --data "$work/server" --school-code "$school" --random-string "$random" --hash "$hash" >> "$work/server.log" 2>&1 &
pids+=($!)
for _ in $(seq 50); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  sleep 0.2
done

if [ -z "${DISPLAY:-}" ]; then
  display=90
  while [ -e "/tmp/.X$display-lock" ]; do display=$((display + 1)); done
  Xvfb ":$display" -screen 0 1024x768x24 -nolisten tcp >/dev/null 2>&1 &
  pids+=($!)
  export DISPLAY=":$display"
  sleep 1
fi

# ユーザー設定(user.config)も作業フォルダに置く
cd "$work"
XDG_DATA_HOME="$work/userdata" mono "$install/background/MiraiSeedBackGround.exe" "$@"
