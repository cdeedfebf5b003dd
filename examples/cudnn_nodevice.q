% Quasar.DNN on a machine without a CUDA device: cudnn_version() gives 0 and
% a cuDNN function reports that no CUDA device is there.
import "Quasar.DNN.dll"

print "cuDNN version: ", cudnn_version()
x = ones(1, 1, 4, 4)
y = zeros(size(x))
cudnn_softmax_forward("fast", "instance", 1.0, x, 0.0, y)
