Shader "PurchasedRider/ExhaustHeat"
