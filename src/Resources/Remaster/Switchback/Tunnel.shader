Shader "Remaster/Switchback/Tunnel"
