Shader "Remaster/GermanyTest/LandmarkCard"
