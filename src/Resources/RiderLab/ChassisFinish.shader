Shader "RiderLab/ChassisFinish"
