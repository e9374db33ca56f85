Shader "Remaster/BikeBlobShadow"
