Shader "PurchasedRider/TailGlow"
