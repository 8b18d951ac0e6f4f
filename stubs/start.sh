#!/usr/bin/env bash
# 启动本机的替身（须以 root 运行）：IP检测接口（stubs/IpLookup）、HTTP代理（tinyproxy）、SOCKS5代理（microsocks）。
# 已在运行的不再重复启动；各进程的输出写入 stubs/logs/。
set -e
cd "$(dirname "$0")"
mkdir -p logs

if ! command -v tinyproxy >/dev/null || ! command -v microsocks >/dev/null; then
    apt-get update >logs/apt.log 2>&1
    DEBIAN_FRONTEND=noninteractive apt-get install -y tinyproxy-bin microsocks >>logs/apt.log 2>&1
fi

# 把两个检测接口的域名指向本机
grep -q "ip1.lookup-host.example" /etc/hosts || echo "127.0.0.1 ip.lookup-host.example ip1.lookup-host.example" >> /etc/hosts

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if ! listening 80; then
    dotnet build IpLookup -o IpLookup/bin/out >logs/IpLookup-build.log 2>&1
    nohup dotnet IpLookup/bin/out/IpLookup.dll 127.0.0.1 80 >logs/IpLookup.log 2>&1 &
fi
listening 8888 || nohup tinyproxy -d -c tinyproxy.conf >logs/tinyproxy.log 2>&1 &
listening 1080 || nohup microsocks -i 127.0.0.1 -p 1080 -u user -P pass -b 127.0.0.3 >logs/microsocks.log 2>&1 &

for port in 80 8888 1080; do
    for i in $(seq 1 60); do
        listening $port && break
        [ $i -lt 60 ] || { echo "端口 $port 未能启动，见 stubs/logs/" >&2; exit 1; }
        sleep 1
    done
done
