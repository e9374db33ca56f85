Shader "Remaster/GermanyDev/RoadSnow"
