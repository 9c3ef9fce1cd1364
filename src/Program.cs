return 0; // placeholder: the host is written in Program.cs by the start work
