#!/bin/sh
# Stand-in for Windows setup, which writes HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid at
# install; the licence gate reads it. Writes this machine's id (/etc/machine-id) there once, in
# Mono's registry (/etc/mono/registry, so run it as root once).
id=$(cat /etc/machine-id)
guid=$(echo "$id" | sed -E 's/^(.{8})(.{4})(.{4})(.{4})(.{12}).*/\1-\2-\3-\4-\5/')
csharp -e 'var k=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography");if(k.GetValue("MachineGuid")==null)k.SetValue("MachineGuid","'"$guid"'");System.Console.WriteLine("MachineGuid: "+k.GetValue("MachineGuid"));k.Close();'
