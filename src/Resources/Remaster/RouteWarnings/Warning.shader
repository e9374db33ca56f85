Shader "Remaster/RouteWarnings/Warning"
