% Quasar.Xml: builds a document, saves and loads it, reads a node by xpath and
% serializes a matrix and reads it back.
import "Quasar.Xml.dll"

doc = qxmlnode()
root = doc.add("root")
item = root.add("item")
item.setAttribute("color", "red")
A = [1.0, 2.0, 3.0, 4.5]
root.serialize("A", A)
doc.save("doc.xml")

doc2 = qxmlnode()
doc2.load("doc.xml")
node = doc2.get("/root/item")
print "item: ", node.name, " color: ", node.getAttribute("color")
B = doc2.get("/root").deserialize("A")
print "B = ", B
print "numel: ", numel(B), " last: ", B[3]
