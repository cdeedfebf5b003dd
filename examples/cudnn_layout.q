% Quasar.DNN layout conversions on a machine without a CUDA device: they call the
% runtime's shuffledims and run on the CPU.
import "Quasar.DNN.dll"

x = reshape(0..23, [2,3,2,2])      % hwcn: h=2, w=3, c=2, n=2
y = cudnn_nchw_tensor(x)
print "nchw size: ", size(y)
print "y[1,0,1,2] = ", y[1,0,1,2], ", x[1,2,0,1] = ", x[1,2,0,1]
print "nchw data: ", reshape(y, [1,numel(y)])
z = cudnn_hwcn_tensor(y)
print "hwcn size: ", size(z), ", data: ", reshape(z, [1,numel(z)])
u = reshape(0..47, [2,3,2,2,2])    % hwdcn: h=2, w=3, d=2, c=2, n=2
v = cudnn_ncdhw_tensor(u)
print "ncdhw size: ", size(v)
print "v[1,0,1,1,2] = ", v[1,0,1,1,2], ", u[1,2,1,0,1] = ", u[1,2,1,0,1]
w = cudnn_hwdcn_tensor(v)
print "hwdcn size: ", size(w), ", data: ", reshape(w, [1,numel(w)])
